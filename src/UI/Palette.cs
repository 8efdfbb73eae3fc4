/*
 * Holds the UI's shared colors and brushes. It maps a temperature to a color by blending between
 * fixed stops, and splits fan telemetry into board and GPU maxima. Temp finds the pair of stops
 * around the value and hands the fraction to Lerp. Brush multiplies a requested opacity by the
 * color's own alpha and returns a frozen brush.
 */
using System.Windows.Media;
using RiseTemp.Shared;

namespace RiseTemp.UI;

public static class Palette {
    public static readonly Color Cpu = Hex("#22D3EE");
    public static readonly Color Gpu = Hex("#A78BFA");
    public static readonly Color Ram = Hex("#F472B6");
    public static readonly Color Idle = Hex("#475569");

    // Mapa de temperatura por cor: azul (frio) → ciano → verde → amarelo → laranja → vermelho.
    private static readonly (double T, Color C)[] TempStops = {
        (20, Hex("#3B82F6")), (35, Hex("#22D3EE")), (50, Hex("#34D399")), (62, Hex("#FACC15")), (72, Hex("#FB923C")), (85, Hex("#EF4444")), (95, Hex("#DC2626"))
    };
    public static Color Hex(string s) => (Color)ColorConverter.ConvertFromString(s)!;

    /// <summary>
    /// Values at or below 20 return the first stop's color, and values above 95 return the last.
    /// </summary>
    public static Color Temp(double t) {
        if (t <= TempStops[0].T) { return TempStops[0].C; }
        for (int i = 1; i < TempStops.Length; i++) {
            if (t <= TempStops[i].T) {
                (double t0, Color c0) = TempStops[i - 1];
                (double t1, Color c1) = TempStops[i];
                // Example: t = 56 falls between the stops at 50 and 62, so k = 6 / 12 = 0.5,
                // halfway between those two colors.
                return Lerp(c0, c1, (t - t0) / (t1 - t0));
            }
        }
        return TempStops[^1].C;
    }

    public static Color Lerp(Color a, Color b, double k) {
        k = Math.Clamp(k, 0, 1);
        // Each channel is truncated by the byte cast rather than rounded.
        return Color.FromArgb(
            (byte)(a.A + (b.A - a.A) * k),
            (byte)(a.R + (b.R - a.R) * k),
            (byte)(a.G + (b.G - a.G) * k),
            (byte)(a.B + (b.B - a.B) * k));
    }

    public static Color WithAlpha(Color c, double a) => Color.FromArgb((byte)(Math.Clamp(a, 0, 1) * 255), c.R, c.G, c.B);

    public static SolidColorBrush Brush(Color c, double alpha = 1) {
        // Example: alpha 0.5 on an opaque color gives 0.5 × 255 = 127.5, stored as 127. Freezing
        // makes the brush immutable, so it can be shared across threads.
        var b = new SolidColorBrush(WithAlpha(c, alpha * c.A / 255.0));
        b.Freeze();
        return b;
    }

    // Ventoinhas da placa: todas cujo nome não começa com "GPU " — as do GPU contam à parte em GpuFanRpm.
    public static int? BoardFanRpm(Telemetry? t) {
        if (t == null) { return null; }
        int? best = null;
        foreach (var f in t.Fans) {
            if (!f.Name.StartsWith("GPU ", StringComparison.Ordinal)) { best = Math.Max(best ?? 0, f.Rpm); }
        }
        return best;
    }

    /// <summary>
    /// The same search as BoardFanRpm, but it keeps only fans whose name starts with "GPU ".
    /// </summary>
    public static int? GpuFanRpm(Telemetry? t) {
        if (t == null) { return null; }
        int? best = null;
        foreach (var f in t.Fans) {
            if (f.Name.StartsWith("GPU ", StringComparison.Ordinal)) { best = Math.Max(best ?? 0, f.Rpm); }
        }
        return best;
    }
}
