namespace RapidTagger;

/// <summary>
/// Rounded button in the greys of a given theme (ApplyTheme, "Dark" or "Light"), with text in
/// its ForeColor; Accent fills it with the theme's accent colour.
/// </summary>
public class RoundedButton : FluentButton
{
    // Until ApplyTheme, the theme the Fluent palette was read for.
    private bool? _dark;

    public bool Accent
    {
        get => Variant == FluentButtonVariant.Accent;
        set => Variant = value ? FluentButtonVariant.Accent : FluentButtonVariant.Standard;
    }

    public void ApplyTheme(string theme)
    {
        _dark = theme == "Dark";
        Invalidate();
    }

    // The Fluent palette's button colours for this button's theme.
    private protected override (Color Fill, Color Border, Color Ink) Look()
    {
        bool dark = _dark ?? Fluent.Dark;
        Color Grey(int light, int darkGrey) => dark ? Color.FromArgb(darkGrey, darkGrey, darkGrey) : Color.FromArgb(light, light, light);
        if (Accent && Enabled)
            return (Color.FromArgb(Pressed ? 204 : Hot ? 230 : 255, dark ? Color.FromArgb(76, 194, 255) : Color.FromArgb(0, 103, 192)),
                    Color.Empty, dark ? Color.Black : Color.White);
        return (Pressed ? Grey(224, 70) : Hot ? Grey(234, 60) : Grey(255, 45), Grey(200, 80),
                Enabled ? ForeColor : Grey(160, 120));
    }
}
