/*
 * Draws a 240-degree gauge entirely in OnRender: background ticks, a track, a glowing progress arc
 * with a bright tip, then the number, unit and caption. Value is a dependency property marked
 * AffectsRender, so each frame of the AnimateTo animation triggers a redraw. The other settings
 * are plain properties, so changing them alone does not redraw the control. The arc colour comes
 * from Live, IsTemperature and Accent, in that order of precedence.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RiseTemp.UI.Controls;

/// <summary>
/// Gauge em arco 150→390° (sentido horário), fundo com entalhes, progresso com gradiente + glow, ponta luminosa.
/// Valor animado; quando IsTemperature, a cor do arco segue Palette.Temp(valor).
/// </summary>
public sealed class ArcGauge : FrameworkElement
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(ArcGauge),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public double Maximum { get; set; } = 100;
    public string Unit { get; set; } = "%";
    public string Caption { get; set; } = "";
    public bool IsTemperature { get; set; }
    public bool Live { get; set; }
    public Color Accent { get; set; } = Palette.Cpu;

    public void AnimateTo(double v)
    {
        // Eases from the current animated value to v over 700 ms and replaces any animation still
        // running on Value.
        var anim = new DoubleAnimation(v, TimeSpan.FromMilliseconds(700)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        BeginAnimation(ValueProperty, anim);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var s = Math.Min(ActualWidth, ActualHeight);
        // Controls smaller than 20 px draw nothing.
        if (s < 20) return;
        var c = new Point(ActualWidth / 2, ActualHeight / 2 + s * 0.04);
        // The 10 px margin leaves room for the ticks, which reach out to r + 10.
        var r = s / 2 - 10;
        double frac = Math.Clamp(Value / Maximum, 0, 1);
        // When Live is false the idle colour wins; otherwise temperature gauges take their colour
        // from the value itself.
        var col = !Live ? Palette.Idle : IsTemperature ? Palette.Temp(Value) : Accent;

        // Entalhes de fundo
        for (int i = 0; i <= 20; i++)
        {
            // 21 ticks every 12 degrees; with screen Y pointing down, 150 is lower-left and 390
            // (30) is lower-right, leaving the gap at the bottom. For example, i = 5 gives 210
            // degrees.
            double a = (150 + 240.0 * i / 20) * Math.PI / 180;
            bool major = i % 5 == 0;
            double r1 = r + 6, r2 = r + (major ? 10 : 8);
            // Every fifth tick is longer and thicker; ticks up to the current fraction brighten
            // only while Live.
            dc.DrawLine(Draw.Pen(Palette.Hex("#334155"), major ? 1.4 : 1.0, (i / 20.0) <= frac && Live ? 0.9 : 0.5),
                new Point(c.X + r1 * Math.Cos(a), c.Y + r1 * Math.Sin(a)),
                new Point(c.X + r2 * Math.Cos(a), c.Y + r2 * Math.Sin(a)));
        }

        double thick = Math.Max(6, s * 0.065);
        var pArc = Draw.Arc(c, r - thick / 2, 150, 390);
        dc.DrawGeometry(null, Draw.Pen(Palette.Hex("#1A2230"), thick), pArc);

        // Below 0.2% nothing is drawn, so an empty gauge shows no round-capped dot.
        if (frac > 0.002)
        {
            var prog = Draw.Arc(c, r - thick / 2, 150, 150 + 240.0 * frac);
            // A stroke 2.6 times wider at 10% opacity forms the glow under the main arc.
            dc.DrawGeometry(null, Draw.Pen(col, thick * 2.6, 0.10), prog);
            var grad = new LinearGradientBrush(Palette.WithAlpha(col, 0.55), col, new Point(0, 1), new Point(1, 0));
            grad.Freeze();
            var pp = new Pen(grad, thick) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            pp.Freeze();
            dc.DrawGeometry(null, pp, prog);

            // Ponta luminosa
            double a = (150 + 240.0 * frac) * Math.PI / 180, rr = r - thick / 2;
            var tip = new Point(c.X + rr * Math.Cos(a), c.Y + rr * Math.Sin(a));
            dc.DrawEllipse(Palette.Brush(col, 0.25), null, tip, thick * 1.1, thick * 1.1);
            dc.DrawEllipse(Brushes.White, null, tip, thick * 0.32, thick * 0.32);
        }

        // Rounded with invariant culture; "--" marks a gauge with no live data.
        string txt = Live ? Math.Round(Value).ToString(System.Globalization.CultureInfo.InvariantCulture) : "--";
        var sz = Draw.Text(dc, this, txt, s * 0.27, Palette.Brush(Palette.Hex("#F1F5F9")), new Point(c.X, c.Y - s * 0.02), Draw.Bold, 0.5, 0.6);
        // The unit sits just right of the number's measured width and is raised toward its top.
        Draw.Text(dc, this, Unit, s * 0.10, Palette.Brush(col), new Point(c.X + sz.Width / 2 + 2, c.Y - s * 0.02 - sz.Height * 0.60 + s * 0.055), Draw.Semi);
        Draw.Text(dc, this, Caption, s * 0.075, Palette.Brush(Palette.Hex("#7C8BA1")), new Point(c.X, c.Y + s * 0.20), Draw.Semi, 0.5, 0.5, 1);
    }
}
