/*
 * Edits a business's invoice template in memory and shows a rendered first-page preview. LoadAsync
 * must run first: it reads the paper size and the stored template, then hands the template to
 * Apply. Every edit (a design pick, a show flag, an image change) builds a changed copy of the
 * template and passes it to Apply, which keeps it, refreshes all bindings and redraws the preview.
 * Only SaveAsync stores the template settings, and it stores the whole current template, so
 * choosing or removing an image also stores any pending style or flag edits.
 */
using System.Windows.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using LannoLin.Application.Services;
using LannoLin.Infrastructure.Printing;

namespace LannoLin.Desktop.ViewModels;

/// <summary>
/// The invoice style, the logo, stamp and signature images with their show flags, and a preview of
/// the first page on the business's paper size.
/// </summary>
public sealed class InvoiceDesignViewModel : BaseViewModel
{
    private readonly IServiceProvider _services;
    private readonly ActiveBusinessContext _ctx;
    /// <summary>
    /// Receives the message of each successful save.
    /// </summary>
    private readonly Action<string> _notify;
    /// <summary>
    /// Default and A4 stay in place until LoadAsync replaces them.
    /// </summary>
    private InvoiceTemplateSettings _template = InvoiceTemplateSettings.Default;
    private InvoicePaperSize _paper = InvoicePaperSize.A4;
    private DesignOption? _selectedDesign;
    private BitmapImage? _preview;
    private string _feedback = string.Empty;

    public InvoiceDesignViewModel(IServiceProvider services, ActiveBusinessContext ctx, Action<string> notify)
    {
        _services = services;
        _ctx = ctx;
        _notify = notify;
        SaveCommand = new AsyncRelayCommand(_ => SaveAsync());
        // The parameter names the image kind the branding service stores: logo, stamp or signature.
        ChooseImageCommand = new AsyncRelayCommand(p => ChooseImageAsync(p?.ToString() ?? "logo"));
        // A missing parameter, or any kind other than stamp or signature, is treated as the logo
        // here and in WithImage.
        RemoveImageCommand = new AsyncRelayCommand(p => RemoveImageAsync(p?.ToString() ?? "logo"));
    }

    public IReadOnlyList<DesignOption> Designs { get; } =
        Enum.GetValues<InvoiceTemplateStyle>().Select(s => new DesignOption(s)).ToList();

    public DesignOption? SelectedDesign
    {
        get => _selectedDesign;
        set
        {
            // Reselecting the same option or clearing the selection leaves the template untouched.
            if (!SetProperty(ref _selectedDesign, value) || value is null) return;
            foreach (var d in Designs) d.IsSelected = d == value;
            // The option's swatch replaces whatever accent colour the template held.
            Apply(_template with { Style = value.Style, AccentHex = value.Swatch });
        }
    }

    public string? LogoPath => _template.LogoPath;
    public string? StampPath => _template.StampPath;
    public string? SignaturePath => _template.SignaturePath;
    /// <summary>
    /// These setters skip SetProperty because Apply raises the change for every property.
    /// </summary>
    public bool ShowLogo { get => _template.ShowLogo; set => Apply(_template with { ShowLogo = value }); }
    public bool ShowStamp { get => _template.ShowStamp; set => Apply(_template with { ShowStamp = value }); }
    public bool ShowSignatureImage { get => _template.ShowSignatureImage; set => Apply(_template with { ShowSignatureImage = value }); }
    public BitmapImage? Preview { get => _preview; private set => SetProperty(ref _preview, value); }
    public string Feedback { get => _feedback; set => SetProperty(ref _feedback, value); }

    public AsyncRelayCommand SaveCommand { get; }
    public AsyncRelayCommand ChooseImageCommand { get; }
    public AsyncRelayCommand RemoveImageCommand { get; }

    public async Task LoadAsync()
    {
        using var scope = _services.CreateScope();
        var printer = scope.ServiceProvider.GetRequiredService<IPrinterSettingsService>();
        // The paper size is read before Apply so the first preview already uses the business's
        // paper.
        _paper = (await printer.GetSettingsAsync(_ctx.Business.Id)).PaperSize;
        var template = await printer.GetTemplateSettingsAsync(_ctx.Business.Id);
        // Setting the field rather than SelectedDesign avoids the setter's Apply, which would
        // overwrite the stored accent colour with the option's swatch; Apply(template) then
        // announces the selection. If no option has the stored style, nothing is selected.
        _selectedDesign = Designs.FirstOrDefault(d => d.Style == template.Style);
        foreach (var d in Designs) d.IsSelected = d == _selectedDesign;
        Apply(template);
    }

    /// <summary>Holds the edited settings (stored only by Save), refreshes every bound value and redraws the preview.</summary>
    private void Apply(InvoiceTemplateSettings template)
    {
        _template = template;
        // Raised before rendering, so bindings update even when the preview fails.
        OnPropertyChanged(string.Empty);
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad decodes the whole PNG during EndInit, so the bitmap no longer needs the
            // memory stream; Freeze makes it immutable so WPF can use it from any thread.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(InvoicePreview.RenderFirstPagePng(_ctx.Business, template, _paper));
            image.EndInit();
            image.Freeze();
            Preview = image;
        }
        catch (Exception ex) { Feedback = "Preview failed: " + ex.Message; }
    }

    private async Task SaveAsync()
    {
        try
        {
            using var scope = _services.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IPrinterSettingsService>().SaveTemplateSettingsAsync(_ctx.Business.Id, _template);
            Feedback = $"Invoice design '{InvoiceTemplateCatalog.DisplayName(_template.Style)}' saved.";
            // The callback runs only after the store succeeded; on failure only Feedback shows the
            // error.
            _notify(Feedback);
        }
        catch (Exception ex) { Feedback = ex.Message; }
    }

    /// <summary>
    /// Saved at once: the branding service removes the earlier copy, which the stored settings
    /// would otherwise still name.
    /// </summary>
    private async Task ChooseImageAsync(string kind)
    {
        var dialog = new OpenFileDialog { Filter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            using var scope = _services.CreateScope();
            // The returned path, where the service stored the image, becomes the template's path
            // for this kind.
            var path = scope.ServiceProvider.GetRequiredService<IBrandingImageService>().Save(_ctx.Business.Id, kind, dialog.FileName);
            Apply(WithImage(kind, path));
        }
        catch (Exception ex)
        {
            // Returning here skips the save, so nothing is stored when the image could not be
            // saved.
            Feedback = ex.Message;
            return;
        }
        await SaveAsync();
    }

    private async Task RemoveImageAsync(string kind)
    {
        // The scope is disposed before SaveAsync, which opens its own. Delete receives the current
        // path for the kind, which may be null, and an exception from it is not caught here.
        using (var scope = _services.CreateScope())
            scope.ServiceProvider.GetRequiredService<IBrandingImageService>().Delete(
                kind switch { "stamp" => StampPath, "signature" => SignaturePath, _ => LogoPath });
        Apply(WithImage(kind, null));
        await SaveAsync();
    }

    private InvoiceTemplateSettings WithImage(string kind, string? path) => kind switch
    {
        "stamp" => _template with { StampPath = path },
        "signature" => _template with { SignaturePath = path },
        _ => _template with { LogoPath = path },
    };
}
