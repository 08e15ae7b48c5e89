using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace LannoLin.Database.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
    }
}
