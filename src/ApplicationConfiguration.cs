/// <summary>
/// Turns on visual styles, GDI+ text rendering defaults and system-aware high-DPI scaling for
/// Windows Forms.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
    }
}
