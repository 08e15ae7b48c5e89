/*
 * Lets a PasswordBox take part in data binding through the attached BoundPassword property, which
 * binds two-way by default. A source change writes into Password, and each PasswordChanged writes
 * the text back into BoundPassword. The private IsUpdating flag marks that write-back so the
 * property-changed callback does not push the same text into the box again.
 */
using System.Windows;
using System.Windows.Controls;

namespace LannoLin.Desktop.Helpers;

/// <summary>Attached property to bind a PasswordBox to a string view model property.</summary>
public static class PasswordBoxAssist
{
    public static readonly DependencyProperty BoundPasswordProperty =
        DependencyProperty.RegisterAttached("BoundPassword", typeof(string), typeof(PasswordBoxAssist),
            new FrameworkPropertyMetadata(default(string), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnBoundPasswordChanged));

    private static readonly DependencyProperty IsUpdatingProperty =
        DependencyProperty.RegisterAttached("IsUpdating", typeof(bool), typeof(PasswordBoxAssist), new PropertyMetadata(false));

    public static string GetBoundPassword(DependencyObject d) => (string)d.GetValue(BoundPasswordProperty);
    public static void SetBoundPassword(DependencyObject d, string value) => d.SetValue(BoundPasswordProperty, value);

    private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox box) return;

        // Removing before adding keeps exactly one handler attached however often the value
        // changes; the first bound value is what hooks the box up at all.
        box.PasswordChanged -= OnPasswordChanged;
        // Skipped when the change came from the box itself via OnPasswordChanged; a null value
        // clears the box.
        if (!(bool)box.GetValue(IsUpdatingProperty))
            box.Password = e.NewValue as string ?? string.Empty;
        box.PasswordChanged += OnPasswordChanged;
    }

    private static void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        // The flag is set only around this write so OnBoundPasswordChanged can tell it apart from
        // a change made by the source.
        box.SetValue(IsUpdatingProperty, true);
        SetBoundPassword(box, box.Password);
        box.SetValue(IsUpdatingProperty, false);
    }
}
