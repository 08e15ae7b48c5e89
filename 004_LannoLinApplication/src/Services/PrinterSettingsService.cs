/*
 * Stores each business's billing print preferences and invoice template options as string rows in
 * the AppSettings set, one row per business and key. Reads load all the rows they need in one
 * query into a key-to-value dictionary. Each value is then parsed back to its typed form, and a
 * default is used when a row is missing or cannot be parsed. Saves normalise the values and stage
 * each one through UpsertAsync. They then commit the whole group with a single SaveChangesAsync
 * call, so the upserts must all run before that call.
 */
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Interfaces;
using LannoLin.Domain.Entities;

namespace LannoLin.Application.Services;

/// <summary>
/// Persists the user's billing print preferences (paper + printer) and invoice
/// template options in the AppSettings key-value table.
/// </summary>
public sealed class PrinterSettingsService : IPrinterSettingsService
{
    /// <summary>
    /// Each key names one row per business. The template keys, including the literal ones used
    /// further down, all begin with TplPrefix, which is what lets the template read load them with
    /// one prefix query.
    /// </summary>
    private const string PaperKey = "Billing.PaperSize";
    private const string PrinterKey = "Billing.PrinterName";
    private const string AutoPrintKey = "Billing.AutoPrintOnFinalize";
    private const string TemplateStyleKey = "Billing.Template.Style";
    private const string TemplateAccentKey = "Billing.Template.AccentHex";
    private const string TemplateHeaderKey = "Billing.Template.HeaderTitle";
    private const string TemplateFooterKey = "Billing.Template.FooterTerms";
    private const string TemplateShowHsnKey = "Billing.Template.ShowHsn";
    private const string TemplateShowAddrKey = "Billing.Template.ShowAddress";
    private const string TemplateShowSigKey = "Billing.Template.ShowSignature";

    private readonly IEllaVanDbContext _db;

    public PrinterSettingsService(IEllaVanDbContext db)
    {
        _db = db;
    }

    public async Task<BillingPrinterSettings> GetSettingsAsync(Guid businessId, CancellationToken ct = default)
    {
        // Loads only the three print keys, without change tracking, since nothing read here is
        // modified.
        var map = await _db.AppSettings.AsNoTracking()
            .Where(s => s.BusinessId == businessId
                && (s.Key == PaperKey || s.Key == PrinterKey || s.Key == AutoPrintKey))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        var paper = InvoicePaperSize.A4;
        // Enum.TryParse also accepts numeric text, so a stored "7" would parse even if no member
        // has that value. IsDefined rejects such values, leaving A4.
        if (map.TryGetValue(PaperKey, out var paperRaw)
            && Enum.TryParse<InvoicePaperSize>(paperRaw, out var parsedPaper)
            && Enum.IsDefined(parsedPaper))
        {
            paper = parsedPaper;
        }

        // A missing key and a null value both become an empty printer name.
        var printer = map.TryGetValue(PrinterKey, out var pn) ? pn ?? string.Empty : string.Empty;
        // bool.ToString writes "True" or "False", which bool.TryParse reads back. A missing or
        // unparseable value counts as false.
        var auto = map.TryGetValue(AutoPrintKey, out var ap)
                   && bool.TryParse(ap, out var apv) && apv;

        return new BillingPrinterSettings(paper, printer, auto);
    }

    public async Task SaveSettingsAsync(Guid businessId, BillingPrinterSettings settings, CancellationToken ct = default)
    {
        // UpsertAsync only stages changes. Nothing reaches the database until SaveChangesAsync
        // below commits all three together.
        await UpsertAsync(businessId, PaperKey, settings.PaperSize.ToString(), ct);
        await UpsertAsync(businessId, PrinterKey, settings.PrinterName.Trim(), ct);
        await UpsertAsync(businessId, AutoPrintKey, settings.AutoPrintOnFinalize.ToString(), ct);
        await _db.SaveChangesAsync(ct);
    }

    private const string TplPrefix = "Billing.Template.";

    public async Task<InvoiceTemplateSettings> GetTemplateSettingsAsync(Guid businessId, CancellationToken ct = default)
    {
        // A single prefix query fetches every template row, including ones this method does not
        // read.
        var map = await _db.AppSettings.AsNoTracking()
            .Where(s => s.BusinessId == businessId && s.Key.StartsWith(TplPrefix))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        // The default applies only when the key is absent. A stored empty string is returned
        // as-is, so a footer saved as "" reads back as "" and not as the thank-you text.
        string Get(string k, string d) => map.TryGetValue(k, out var v) ? v : d;
        bool GetB(string k, bool d) => map.TryGetValue(k, out var v) && bool.TryParse(v, out var b) ? b : d;
        // Treats blank paths as null. This undoes the save side, which writes "" for a null path.
        string? Path(string k) => map.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;

        // Unknown or numeric-but-undefined style text falls back to ClassicBlue.
        var style = Enum.TryParse<InvoiceTemplateStyle>(Get(TemplateStyleKey, ""), out var st) && Enum.IsDefined(st)
            ? st : InvoiceTemplateStyle.ClassicBlue;
        // The accent is not format-checked on read. Only a blank value is replaced, with the
        // style's default colour.
        var accent = Get(TemplateAccentKey, "");
        if (string.IsNullOrWhiteSpace(accent))
        {
            accent = InvoiceTemplateCatalog.DefaultAccent(style);
        }

        // FontSizeAdjust is clamped to the range -1 to 1 on read, as on save. A stored "3" becomes
        // 1, and non-numeric text becomes 0.
        return new InvoiceTemplateSettings(
            style,
            accent,
            Get(TemplateHeaderKey, string.Empty),
            Get(TemplateFooterKey, "Thank you for your business!"),
            GetB(TemplateShowHsnKey, true),
            GetB(TemplateShowAddrKey, true),
            GetB(TemplateShowSigKey, true))
        {
            LogoPath = Path("Billing.Template.LogoPath"),
            StampPath = Path("Billing.Template.StampPath"),
            SignaturePath = Path("Billing.Template.SignaturePath"),
            ShowLogo = GetB("Billing.Template.ShowLogo", true),
            ShowStamp = GetB("Billing.Template.ShowStamp", true),
            ShowSignatureImage = GetB("Billing.Template.ShowSignatureImage", true),
            SignatoryName = Get("Billing.Template.SignatoryName", string.Empty),
            SignatoryTitle = Get("Billing.Template.SignatoryTitle", "Authorised Signatory"),
            ShowAmountInWords = GetB("Billing.Template.ShowAmountInWords", true),
            ShowBankDetails = GetB("Billing.Template.ShowBankDetails", false),
            BankDetails = Get("Billing.Template.BankDetails", string.Empty),
            ZebraRows = GetB("Billing.Template.ZebraRows", true),
            ShowItemDiscount = GetB("Billing.Template.ShowItemDiscount", true),
            FontSizeAdjust = int.TryParse(Get("Billing.Template.FontSizeAdjust", "0"), out var fa)
                ? Math.Clamp(fa, -1, 1) : 0
        };
    }

    public async Task SaveTemplateSettingsAsync(Guid businessId, InvoiceTemplateSettings t, CancellationToken ct = default)
    {
        // Only a '#' followed by exactly six hex digits is kept. "#1A2B3C" passes, while "1A2B3C"
        // or "#FFF" is replaced by the style's default accent.
        var accent = (t.AccentHex ?? string.Empty).Trim();
        if (!System.Text.RegularExpressions.Regex.IsMatch(accent, "^#[0-9A-Fa-f]{6}$"))
        {
            accent = InvoiceTemplateCatalog.DefaultAccent(t.Style);
        }

        // Every field is written on each save, so rows for unchanged options are rewritten too.
        await UpsertAsync(businessId, TemplateStyleKey, t.Style.ToString(), ct);
        await UpsertAsync(businessId, TemplateAccentKey, accent, ct);
        await UpsertAsync(businessId, TemplateHeaderKey, (t.HeaderTitle ?? string.Empty).Trim(), ct);
        await UpsertAsync(businessId, TemplateFooterKey, (t.FooterTerms ?? string.Empty).Trim(), ct);
        await UpsertAsync(businessId, TemplateShowHsnKey, t.ShowHsnColumn.ToString(), ct);
        await UpsertAsync(businessId, TemplateShowAddrKey, t.ShowCustomerAddress.ToString(), ct);
        await UpsertAsync(businessId, TemplateShowSigKey, t.ShowSignatureLine.ToString(), ct);

        // Null paths are stored as empty strings, which the read side turns back into null.
        await UpsertAsync(businessId, "Billing.Template.LogoPath", t.LogoPath ?? string.Empty, ct);
        await UpsertAsync(businessId, "Billing.Template.StampPath", t.StampPath ?? string.Empty, ct);
        await UpsertAsync(businessId, "Billing.Template.SignaturePath", t.SignaturePath ?? string.Empty, ct);
        await UpsertAsync(businessId, "Billing.Template.ShowLogo", t.ShowLogo.ToString(), ct);
        await UpsertAsync(businessId, "Billing.Template.ShowStamp", t.ShowStamp.ToString(), ct);
        await UpsertAsync(businessId, "Billing.Template.ShowSignatureImage", t.ShowSignatureImage.ToString(), ct);
        await UpsertAsync(businessId, "Billing.Template.SignatoryName", (t.SignatoryName ?? string.Empty).Trim(), ct);
        // A blank signatory title is saved as the same default that the read side uses for a
        // missing row.
        await UpsertAsync(businessId, "Billing.Template.SignatoryTitle", string.IsNullOrWhiteSpace(t.SignatoryTitle) ? "Authorised Signatory" : t.SignatoryTitle.Trim(), ct);
        await UpsertAsync(businessId, "Billing.Template.ShowAmountInWords", t.ShowAmountInWords.ToString(), ct);
        await UpsertAsync(businessId, "Billing.Template.ShowBankDetails", t.ShowBankDetails.ToString(), ct);
        await UpsertAsync(businessId, "Billing.Template.BankDetails", (t.BankDetails ?? string.Empty).Trim(), ct);
        await UpsertAsync(businessId, "Billing.Template.ZebraRows", t.ZebraRows.ToString(), ct);
        await UpsertAsync(businessId, "Billing.Template.ShowItemDiscount", t.ShowItemDiscount.ToString(), ct);
        await UpsertAsync(businessId, "Billing.Template.FontSizeAdjust", Math.Clamp(t.FontSizeAdjust, -1, 1).ToString(), ct);
        // Commits all template upserts in one call.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Stages an insert or an update for one business and key without saving. The caller must call
    /// SaveChangesAsync afterwards.
    /// </summary>
    private async Task UpsertAsync(Guid businessId, string key, string value, CancellationToken ct)
    {
        // This query is tracked (no AsNoTracking), so assigning Value below is detected by the
        // later SaveChangesAsync.
        var existing = await _db.AppSettings.FirstOrDefaultAsync(
            s => s.BusinessId == businessId && s.Key == key, ct);

        if (existing is null)
        {
            // New rows get no UpdatedAtUtc here. Only updates of existing rows set it.
            _db.AppSettings.Add(new AppSetting
            {
                BusinessId = businessId,
                Key = key,
                Value = value
            });
        }
        else
        {
            existing.Value = value;
            existing.UpdatedAtUtc = DateTime.UtcNow;
        }
    }
}
