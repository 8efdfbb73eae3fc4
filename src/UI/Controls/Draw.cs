/*
 * Static drawing helpers shared by the gauges and the chart: three weights of one font family,
 * text placed by relative anchors, clockwise arc geometry and frozen round-capped pens. Pens and
 * arc geometries are frozen before they are returned.
 */
using System.Windows;
using System.Windows.Media;

namespace RiseTemp.UI.Controls;

internal static class Draw
{
    public static readonly Typeface Regular = new(new FontFamily("Segoe UI Variable Display, Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    public static readonly Typeface Semi = new(new FontFamily("Segoe UI Variable Display, Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    public static readonly Typeface Bold = new(new FontFamily("Segoe UI Variable Display, Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

    /// <summary>Desenha texto com controle fino de alinhamento. ax/ay em 0..1 sobre a caixa do texto. spacing em px (via hair spaces).</summary>
    public static Size Text(DrawingContext dc, Visual v, string s, double size, Brush brush, Point p,
        Typeface? face = null, double ax = 0, double ay = 0, double spacing = 0)
    {
        // Any positive spacing inserts one U+200A hair space between characters.
        if (spacing > 0) s = string.Join("\u200A", s.ToCharArray());
        var ft = new FormattedText(s, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            face ?? Regular, size, brush, VisualTreeHelper.GetDpi(v).PixelsPerDip);
        // ax and ay shift the text box by fractions of its size, so 0.5, 0.5 centres the text on p
        // and 1, 0.5 right-aligns it.
        dc.DrawText(ft, new Point(p.X - ft.Width * ax, p.Y - ft.Height * ay));
        return new Size(ft.Width, ft.Height);
    }

    public static Geometry Arc(Point c, double r, double fromDeg, double toDeg)
    {
        // Angles are in degrees and increase clockwise because screen Y points down.
        Point P(double deg) => new(c.X + r * Math.Cos(deg * Math.PI / 180), c.Y + r * Math.Sin(deg * Math.PI / 180));
        // An arc whose end equals its start would draw nothing, so a full turn is cut just short
        // of 360 degrees.
        if (toDeg - fromDeg >= 359.99) toDeg = fromDeg + 359.99;
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(P(fromDeg), false, false);
            // The large-arc flag is set for sweeps over 180 degrees; for example, 150 to 390
            // sweeps 240.
            ctx.ArcTo(P(toDeg), new Size(r, r), 0, toDeg - fromDeg > 180, SweepDirection.Clockwise, true, false);
        }
        g.Freeze();
        return g;
    }

    public static Pen Pen(Color c, double thickness, double alpha = 1, PenLineCap cap = PenLineCap.Round)
    {
        var p = new Pen(Palette.Brush(c, alpha), thickness) { StartLineCap = cap, EndLineCap = cap, LineJoin = PenLineJoin.Round };
        p.Freeze();
        return p;
    }
}
