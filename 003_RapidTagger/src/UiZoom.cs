namespace RapidTagger;

/// <summary>
/// The user's zoom (AppSettings.ZoomPercent) for sizes and fonts the app paints itself. Zoom
/// only: the DPI factor is applied by Windows Forms, or by callers that lay out by hand.
/// </summary>
public static class UiZoom
{
    private static readonly Dictionary<(string, float), Font> _fonts = new();

    /// <summary>1 at 100 %; 100 % also stands while no settings are loaded.</summary>
    public static float Factor => (SettingsManager.Current?.ZoomPercent ?? 100) / 100f;

    /// <summary>A design pixel size at the current zoom, rounded to whole pixels.</summary>
    public static int Px(int designPx) => (int)Math.Round(designPx * Factor);

    public static float Px(float designPx) => designPx * Factor;

    /// <summary>
    /// A font of the given family at points times the zoom. Fonts are cached per family and size
    /// and shared, so callers must not dispose the returned Font.
    /// </summary>
    public static Font Font(string family, float points)
    {
        var key = (family, points * Factor);
        lock (_fonts)
        {
            if (!_fonts.TryGetValue(key, out var font))
                _fonts[key] = font = new Font(family, key.Item2);
            return font;
        }
    }

    /// <summary>
    /// Keeps a form that has sized itself within its screen's working area, so a large zoom
    /// cannot push its edges off screen.
    /// </summary>
    public static void Fit(Form form)
    {
        var area = Screen.FromControl(form).WorkingArea;
        form.Size = new Size(Math.Min(form.Width, area.Width), Math.Min(form.Height, area.Height));
    }
}
