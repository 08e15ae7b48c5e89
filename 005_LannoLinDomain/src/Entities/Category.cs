/*
 * Category declares no members; everything it stores comes from BusinessScopedEntity.
 */
using LannoLin.Domain.Common;

namespace LannoLin.Domain.Entities;

public sealed class Category : BusinessScopedEntity
{
}
