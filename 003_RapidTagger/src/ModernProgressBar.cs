using System.Drawing.Drawing2D;

namespace RapidTagger;

/// <summary>
/// Flat progress bar: a rounded track in TrackColor, filled in ProgressColor up to
/// Value / Maximum. A Slim bar is a thin line centred in the control.
/// </summary>
public class ModernProgressBar : Control
{
    private int _value, _maximum = 100;
    private bool _slim;
    private Color _trackColor = Fluent.Track, _progressColor = Fluent.Accent;

    public ModernProgressBar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    public int Value { get => _value; set { _value = value; Invalidate(); } }
    public int Maximum { get => _maximum; set { _maximum = value; Invalidate(); } }
    public bool Slim { get => _slim; set { _slim = value; Invalidate(); } }
    public Color TrackColor { get => _trackColor; set { _trackColor = value; Invalidate(); } }
    public Color ProgressColor { get => _progressColor; set { _progressColor = value; Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        using (var back = new SolidBrush(BackColor))
            g.FillRectangle(back, ClientRectangle);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float height = _slim ? Math.Min(Height, UiZoom.Px(4f)) : Height;
        var track = new RectangleF(0, (Height - height) / 2f, Width, height);
        using (var path = RoundedCard.RoundRect(track, height / 2f, true, true))
        using (var brush = new SolidBrush(_trackColor))
            g.FillPath(brush, path);
        // A value outside 0..Maximum draws an empty or a full bar.
        float done = _maximum > 0 ? Math.Max(0f, Math.Min(1f, (float)_value / _maximum)) : 0f;
        if (done > 0)
            using (var path = RoundedCard.RoundRect(new RectangleF(track.X, track.Y, track.Width * done, height), height / 2f, true, true))
            using (var brush = new SolidBrush(_progressColor))
                g.FillPath(brush, path);
        base.OnPaint(e);
    }
}
