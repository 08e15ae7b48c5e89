using LannoLin.Infrastructure.Updates;

namespace LannoLin.Infrastructure.Printing;

/// <summary>
/// Copies an owner-chosen image into the app data folder - grouped by business
/// so another business on the same machine can never see it - and tells the
/// caller the path to store. Earlier copies of the same kind are removed.
/// </summary>
public sealed class BrandingImageService : IBrandingImageService
{
    /// <summary>3 MB upper limit for a chosen image.</summary>
    public const long MaxBytes = 3 * 1024 * 1024;

    /// <summary>The image kinds that can be stored.</summary>
    private static readonly string[] Kinds = ["logo", "stamp", "signature"];

    private readonly AppPaths _paths;

    public BrandingImageService(AppPaths paths)
    {
        _paths = paths;
    }

    public string Save(Guid businessId, string kind, string sourcePath)
    {
        // Kinds match case-sensitively, so "Logo" is rejected; the kind also becomes part of the
        // file name.
        if (!Kinds.Contains(kind)) { throw new ArgumentException("Unknown image type.", nameof(kind)); }

        var source = new FileInfo(sourcePath);
        if (!source.Exists) { throw new InvalidOperationException("The selected file was not found."); }
        if (source.Length > MaxBytes)
        {
            throw new InvalidOperationException("The image is larger than 3 MB. Please choose a smaller picture.");
        }

        // Check the bytes, not just the extension.
        var head = new byte[8];
        // A file shorter than eight bytes leaves the rest of the buffer zero, which fails both
        // signature checks below.
        using (var s = source.OpenRead()) { s.Read(head, 0, head.Length); }
        var ext = IsPng(head) ? ".png" : IsJpeg(head) ? ".jpg" : null;
        if (ext is null)
        {
            throw new InvalidOperationException("Please choose a PNG or JPG image. Tip: a PNG with a transparent background looks best for stamps and signatures.");
        }

        // A timestamped name, not a fixed one. Printing is asynchronous: the
        // invoice is rendered to a file and then handed to the spooler, which
        // can read it after the user has moved on. Overwriting "stamp.png"
        // would let a colleague changing their signature redraw an invoice
        // printed a moment before. Unique names make that impossible, and the
        // old copy is removed below so this never accumulates.
        var folder = Path.Combine(_paths.DataFolder, "Branding", businessId.ToString("N"));
        Directory.CreateDirectory(folder);

        // The stamp has whole-second resolution; two saves of one kind within the same second give
        // the same name, which overwrite: true then replaces.
        var dest = Path.Combine(folder, $"{kind}-{DateTime.UtcNow:yyyyMMddHHmmss}{ext}");
        File.Copy(sourcePath, dest, overwrite: true);

        // Remove the earlier copies of this kind; one still held open is
        // left and goes on a later save.
        foreach (var stale in Directory.GetFiles(folder, kind + "-*").Where(p => p != dest))
        {
            try { File.Delete(stale); } catch (IOException) { /* spooler may still hold it */ }
        }

        return dest;
    }

    public void Delete(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) { return; }

        // Only ever delete files inside our own branding folder - the path
        // comes out of the settings row and is not something we want to trust.
        var root = Path.GetFullPath(Path.Combine(_paths.DataFolder, "Branding"));
        var full = Path.GetFullPath(path);
        // GetFullPath resolves ".." segments before the prefix test, so a stored path cannot climb
        // out of the branding folder this way.
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) { return; }

        try { File.Delete(full); }
        catch (IOException) { /* still in use; it will be replaced on the next save */ }
    }

    /// <summary>
    /// Only the first four of the eight PNG signature bytes are compared.
    /// </summary>
    private static bool IsPng(byte[] h) =>
        h.Length >= 8 && h[0] == 0x89 && h[1] == 0x50 && h[2] == 0x4E && h[3] == 0x47;

    private static bool IsJpeg(byte[] h) =>
        h.Length >= 3 && h[0] == 0xFF && h[1] == 0xD8 && h[2] == 0xFF;
}
