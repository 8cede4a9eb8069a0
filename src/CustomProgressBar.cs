/*
 * Draws a percentage bar: background, then a green-to-cyan gradient sized to Value, then a
 * one-pixel border; setting Value clamps it and requests a repaint.
 */
using System.Drawing.Drawing2D;

namespace LauncherSlim;

public class CustomProgressBar : Control
{
    private int _value;
    public int Value
    {
        get => _value;
        set
        {
            // Out-of-range input is pinned, not rejected: 150 becomes 100 and -5 becomes 0.
            // Invalidate then schedules OnPaint to redraw.
            _value = Math.Clamp(value, 0, 100);
            Invalidate();
        }
    }

    public CustomProgressBar()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        BackColor = Color.FromArgb(24, 28, 38);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        
        using (var bg = new SolidBrush(BackColor))
            g.FillRectangle(bg, ClientRectangle);

        // Skipping the fill below one pixel avoids building a gradient brush over a zero-width rectangle.
        if (ClientRectangle.Width * _value >= 100)
        {
            // With a 200-pixel width and Value 37, the fill is 74 pixels wide.
            int w = (int)(ClientRectangle.Width * (_value / 100.0));
            var rect = new Rectangle(0, 0, w, ClientRectangle.Height);
            using var brush = new LinearGradientBrush(rect, Color.FromArgb(0, 230, 118), Color.FromArgb(0, 229, 255), LinearGradientMode.Horizontal);
            g.FillRectangle(brush, rect);
        }
        
        using var borderPen = new Pen(Color.FromArgb(40, 48, 64));
        // Width - 1 and Height - 1 keep the outline's right and bottom edges inside the control.
        g.DrawRectangle(borderPen, 0, 0, Width - 1, Height - 1);
    }
}
