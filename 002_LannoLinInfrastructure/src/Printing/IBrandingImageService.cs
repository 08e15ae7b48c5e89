/*
 * Contract for saving and deleting per-business branding image files.
 */
namespace LannoLin.Infrastructure.Printing;

public interface IBrandingImageService
{
    string? Save(Guid businessId, string kind, string sourcePath);
    void Delete(string? path);
}
