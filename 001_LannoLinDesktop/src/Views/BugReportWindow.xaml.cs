/*
 * Code-behind for a report form: shows the exception text when one is given, and on Send passes
 * the description, optional email, log choice, screen name and exception to the bug report
 * service, then shows its reply.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using LannoLin.Infrastructure.Updates;

namespace LannoLin.Desktop.Views;

/// <summary>The crash handler opens this window, so nothing in it may throw.</summary>
public partial class BugReportWindow
{
    private readonly IServiceProvider _services;
    private readonly string _screen;
    private readonly Exception? _error;

    public BugReportWindow(IServiceProvider services, string screen, Exception? error)
    {
        _services = services;
        _screen = screen;
        _error = error;
        InitializeComponent();
        if (error is null) ErrorLabel.Visibility = ErrorBox.Visibility = Visibility.Collapsed;
        else ErrorBox.Text = error.ToString();
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while sending so one click sends one report; the finally block re-enables it
        // for another try.
        SendButton.IsEnabled = false;
        try
        {
            using var scope = _services.CreateScope();
            // A blank email is sent as null and any other is trimmed; the report counts as a crash
            // only when an exception came with it.
            var result = await scope.ServiceProvider.GetRequiredService<IBugReportService>().SendAsync(new BugReportInput(
                DescriptionBox.Text, string.IsNullOrWhiteSpace(EmailBox.Text) ? null : EmailBox.Text.Trim(),
                IncludeLogBox.IsChecked == true, _screen, _error, IsCrash: _error is not null));
            // The report number is appended only when the service returned one.
            ResultText.Text = result.Number is null ? result.Message : $"{result.Message} (report {result.Number})";
        }
        catch (Exception ex) { ResultText.Text = "The report could not be sent: " + ex.Message; }
        finally { SendButton.IsEnabled = true; }
    }
}
