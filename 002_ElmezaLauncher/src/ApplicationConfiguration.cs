/// <summary>
/// Applies Windows Forms process defaults (visual styles, non-GDI+ text rendering; per-monitor DPI
/// scaling comes from App.config), and must run before any window is created.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}
