using System.Windows;

namespace LannoLin.Desktop;

public partial class MainWindow
{
    public MainWindow()
    {
        InitializeComponent();
        // Never exceed the usable screen (avoids cut-off on small screens)
        Loaded += (_, _) =>
        {
            var wa = SystemParameters.WorkArea;
            if (Width > wa.Width) Width = wa.Width;
            if (Height > wa.Height) Height = wa.Height;
            if (Left < wa.Left) Left = wa.Left;
            if (Top < wa.Top) Top = wa.Top;
        };
    }
}
