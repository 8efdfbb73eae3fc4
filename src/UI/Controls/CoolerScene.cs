/*
 * Draws an animated liquid-cooling scene (radiator with two fans, pump, tubes, motherboard with
 * DIMM slots and a two-fan GPU) on a fixed 640×600 canvas, scaled to fit the element. SetTelemetry
 * stores the latest readings. While the element is hooked to CompositionTarget.Rendering, OnFrame
 * eases the shown values toward those readings, derives fan and fluid speeds, advances the angles
 * and the flow offset, and invalidates. OnRender draws a cached frozen static layer first and then
 * every dynamic part on top. The loop path is sampled once in the constructor into a polyline with
 * cumulative lengths, which At uses to place tube particles. SetMemorySlots recomputes the DIMM
 * layout and drops the cached static layer so the slots are redrawn.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using RiseTemp.Shared;

namespace RiseTemp.UI.Controls;

/// <summary>
/// Cena do cooler em 640×600: mostra o wrapper montado com o CPU por dentro
/// do loop, para dar contexto — radiadores (quente/frio), tubos animados,
/// fans com RPM real e bomba com anel de fluxo.
/// </summary>
public sealed class CoolerScene : FrameworkElement
{
    /// <summary>
    /// Logical canvas size; OnRender scales it uniformly into the actual size, so every coordinate
    /// below is in these units.
    /// </summary>
    private const double W = 640, H = 600;
    private static readonly Point Pump = new(300, 395);
    private static readonly Point FanA = new(205, 105);
    private static readonly Point FanB = new(435, 105);
    private static readonly Point GpuFanA = new(128, 547);
    private static readonly Point GpuFanB = new(206, 547);
    /// <summary>
    /// Radiator core rectangle, shared by the static background, the radiator gradient, the bubble
    /// clip and the fin lines so they all line up.
    /// </summary>
    private static readonly Rect Core = new(90, 38, 460, 136);

    // Posição/quantidade das DIMMs reportadas pelo driver (um por slot RAM)
    private double[] _ramX = { 425, 451 };
    /// <summary>
    /// Default width, matching the two default slot positions; SetMemorySlots replaces both the
    /// positions and the width together.
    /// </summary>
    private double _ramW = 16;

    /// <summary>Marca quais slots têm DIMM (1-8 slots), com a quantidade
    /// total de módulos reportada. Chamado pelo driver quando conhece o
    /// hardware.</summary>
    public void SetMemorySlots(bool[] populated, int sticks)
    {
        // At most 8 slots are laid out; an empty array still gives one slot, and longer arrays are
        // cut to 8.
        int n = Math.Clamp(populated.Length, 1, 8);
        double gap = n <= 2 ? 10 : 4;   // com até 2 DIMMs o espaço entre elas é maior
        // Slot width shrinks to fit a 56-unit block, capped at 16: n=2 gives (56-10)/2=23, so 16;
        // n=4 gives (56-12)/4=11; n=8 gives (56-28)/8=3.5.
        double w = Math.Min(16, (56 - (n - 1) * gap) / n);
        double span = n * w + (n - 1) * gap;
        // For n=2: span=2*16+10=42 and start=446-21=425, so x = 425 and 451, the defaults.
        double start = 446 - span / 2;  // bloco de DIMMs centrado em x=446
        _ramX = Enumerable.Range(0, n).Select(i => start + i * (w + gap)).ToArray();
        _ramW = w;
        // The flags are sliced to n so _ramOn always has the same length as _ramX; only an empty
        // input falls to the branch that shows one slot as populated.
        _ramOn = populated.Length >= n ? populated[..n] : Enumerable.Repeat(true, n).ToArray();
        _ramSticks = sticks;
        // Slot outlines are baked into the static layer from _ramX/_ramW, so the cache must be
        // dropped or the old positions would stay.
        _static = null;
        InvalidateVisual();
    }
    /// <summary>
    /// Indexed in step with _ramX by DrawBoardDynamic, so both arrays must keep equal length.
    /// </summary>
    private bool[] _ramOn = { true, true };
    /// <summary>
    /// Zero leaves the RAM badge title as plain "RAM" without a count.
    /// </summary>
    private int _ramSticks;

    // Geometria do loop (caminho definido à mão): entrada na parte de trás do
    // waterblock → radiador frontal → radiador traseiro → volta ao CPU.
    private readonly Geometry _hotTube, _coolTube, _blade;
    /// <summary>
    /// _len is the total polyline length; the other three are distances along it where the hot and
    /// cool tube sections end and begin.
    /// </summary>
    private double _len, _hotEnd, _coolStart, _coolEnd;

    // Telemetria (amortecida) + velocidade do fluido = carga + temperatura
    private Telemetry _t;
    private bool _live;
    /// <summary>
    /// Displayed values, eased toward telemetry each frame; temperatures start at 35 so the colours
    /// are not extreme before the first reading.
    /// </summary>
    private double _cpuT = 35, _gpuT = 35, _cpuL, _gpuL, _mem, _brd;
    /// <summary>
    /// Fan speeds in revolutions per second and fluid speed in canvas units per second, each
    /// smoothed toward a target.
    /// </summary>
    private double _fanRps, _gpuFanRps, _flowSpeed;
    /// <summary>
    /// Fan angles in degrees; _flow is the distance the fluid has travelled, which drives bubbles,
    /// particles and dash offsets.
    /// </summary>
    private double _fanAngle, _gpuFanAngle, _flow;

    public CoolerScene()
    {
        // Same control points as the first cubic in BuildLoop, so the drawn hot tube and the
        // sampled particle path coincide.
        _hotTube = Bezier(new Point(270, 322), new Point(270, 240), new Point(75, 292), new Point(75, 186));
        // Same control points as the second cubic in BuildLoop, which gives the cool tube the same
        // alignment.
        _coolTube = Bezier(new Point(565, 186), new Point(565, 292), new Point(330, 240), new Point(330, 322));
        // Forma de uma lâmina no eixo deste canvas; gira ao redor do hub.
        _blade = Geometry.Parse(
            "M -5,-16 C -14,-28 -19,-42 -11,-54 C -3,-57.5 9,-57 15,-51 C 12,-38 8,-26 6,-16 Z");
        // Frozen because the same blade geometry is drawn many times per frame under different
        // transforms.
        _blade.Freeze();
        // Must run before any render, since At and DrawTubeParticles rely on _len and the sampled
        // points.
        BuildLoop();

        // Hook and Unhook are guarded by _hooked, so overlapping Loaded, visibility and Running
        // events never subscribe twice.
        Loaded += (_, _) => Hook();
        Unloaded += (_, _) => Unhook();
        IsVisibleChanged += (_, _) => { if (IsVisible) Hook(); else Unhook(); };
    }

    /// <summary>Pausa a animação quando a cena não está em uso — economiza
    /// CPU.</summary>
    public bool Running
    {
        get => _running;
        // Turning Running on hooks only if the element is also visible; Hook checks both flags.
        set { _running = value; if (value) Hook(); else Unhook(); }
    }

    /// <summary>
    /// Single time source for frame deltas and for the pulsing dot in DrawLabels.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private bool _running = true;

    public void SetTelemetry(Telemetry t, bool live)
    {
        _t = t;
        // A null telemetry object forces the idle state even if live is passed as true.
        _live = live && t != null;
        // While hooked, the next frame invalidates anyway; when paused, this is the only way new
        // data reaches the screen.
        if (!_hooked) InvalidateVisual(); // redesenha quando a animação está parada
    }

    // ---------- Animação ----------
    private bool _hooked;
    private double _lastTime;

    private void Hook()
    {
        // Requires running, visible and not yet subscribed; any missing condition leaves the
        // animation stopped.
        if (_hooked || !_running || !IsVisible) return;
        _hooked = true;
        // Resets the frame timer so the first frame after a pause measures from now rather than
        // from when it stopped.
        _lastTime = _clock.Elapsed.TotalSeconds;
        CompositionTarget.Rendering += OnFrame;
    }

    private void Unhook()
    {
        if (!_hooked) return;
        _hooked = false;
        CompositionTarget.Rendering -= OnFrame;
    }

    private void OnFrame(object sender, EventArgs e)
    {
        double now = _clock.Elapsed.TotalSeconds;
        // The step is capped at 0.1 s, so a stall or a resumed frame advances the animation by at
        // most that amount instead of jumping.
        double dt = Math.Min(0.1, now - _lastTime);
        _lastTime = now;
        // A zero or negative step skips the frame entirely, with no invalidation.
        if (dt <= 0) return;

        // Frame-rate-independent easing factor: at 60 fps dt≈0.0167 gives alpha≈0.057, and at 30
        // fps about 0.11, so the time to settle stays the same.
        double alpha = 1 - Math.Exp(-dt * 3.5);
        // Local copy so the whole frame works on one telemetry object even if SetTelemetry
        // replaces it meanwhile.
        var t = _t;
        // When not live, the eased values are left as they were and only the speeds below decay.
        if (_live && t != null)
        {
            Ease(ref _cpuT, t.CpuTemp, alpha);
            Ease(ref _gpuT, t.GpuTemp, alpha);
            Ease(ref _cpuL, t.CpuLoad, alpha);
            Ease(ref _gpuL, t.GpuLoad, alpha);
            Ease(ref _mem, t.MemLoad, alpha);
            Ease(ref _brd, t.BoardTemp, alpha);
        }

        // Maps 30–80 °C to 0–1, for example 55 °C gives 0.5; without a CPU temperature a fixed 0.3
        // is used.
        double heat = HasCpuT ? Math.Clamp((_cpuT - 30) / 50, 0, 1) : 0.3;
        var boardRpm = Palette.BoardFanRpm(t);
        // Reported RPM becomes rev/s scaled by 0.09 for a watchable spin: 1200 rpm gives 20*0.09 =
        // 1.8 rev/s. Without RPM the speed follows heat from 0.9 to 3.1.
        double fanWanted = _live
            ? (boardRpm is { } f ? f / 60.0 * 0.09 : 0.9 + heat * 2.2)
            : 0;
        var gpuRpm = Palette.GpuFanRpm(t);
        // Same RPM scaling for the GPU; otherwise 35–80 °C maps to 0–2 added to 0.6, and with no
        // GPU temperature the target is a fixed 1.2.
        double gpuFanWanted = _live
            ? (gpuRpm is { } g ? g / 60.0 * 0.09 : 0.6 + (Has(_t?.GpuTemp) ? Math.Clamp((_gpuT - 35) / 45, 0, 1) * 2.0 : 0.6))
            : 0;
        // Example: heat 0.5 and 50 % load give 70 + 85 + 30 = 185 units per second.
        double flowWanted = _live ? 70 + heat * 170 + _cpuL * 0.6 : 0; // px/s
        // Slower easing than the readings, so speeds ramp up and down; when not live every target
        // is zero and the fans coast to a stop.
        double smooth = 1 - Math.Exp(-dt * 1.6);
        _fanRps += (fanWanted - _fanRps) * smooth;
        _gpuFanRps += (gpuFanWanted - _gpuFanRps) * smooth;
        _flowSpeed += (flowWanted - _flowSpeed) * smooth;
        _fanAngle = (_fanAngle + _fanRps * 360.0 * dt) % 360;
        _gpuFanAngle = (_gpuFanAngle + _gpuFanRps * 360.0 * dt) % 360;
        // The wrap point is a multiple of _len, so positions taken modulo _len stay continuous
        // while _flow stays bounded.
        _flow = (_flow + _flowSpeed * dt) % (_len * 1000);

        InvalidateVisual();
    }

    /// <summary>
    /// A null target leaves the value unchanged, so a missing sensor freezes its last eased value.
    /// </summary>
    internal static void Ease(ref double v, int? target, double k)
    {
        if (target is { } t) v += (t - v) * k;
    }

    /// <summary>
    /// A reading counts only while live; stale values are shown as "--" when the scene goes idle.
    /// </summary>
    private bool Has(int? v) => _live && v.HasValue;
    private bool HasCpuT => Has(_t?.CpuTemp);
    /// <summary>
    /// Math.Round uses banker's rounding by default, so 36.5 shows as 36 and 37.5 as 38.
    /// </summary>
    private static string V(double v, string unit) => $"{Math.Round(v)}{unit}";

    // ---------- Geometria ----------
    private static Geometry Bezier(Point p0, Point c1, Point c2, Point p3)
    {
        var sg = new StreamGeometry();
        using (var c = sg.Open())
        {
            // Open, unfilled figure: only the stroke is drawn, as a tube.
            c.BeginFigure(p0, false, false);
            c.BezierTo(c1, c2, p3, true, true);
        }
        // Frozen so the geometry can be drawn every frame without change tracking.
        sg.Freeze();
        return sg;
    }

    /// <summary>Caminho contínuo: bomba → waterblock → radiador frontal →
    /// radiador traseiro → bomba. Segmentos quentes vão do começo até
    /// _hotEnd, frios de _coolStart até _coolEnd.</summary>
    private void BuildLoop()
    {
        // amostra uma curva cúbica ao longo do caminho
        void Cubic(Point p0, Point c1, Point c2, Point p3, bool skipFirst)
        {
            // Each cubic gives 49 samples (u from 0 to 1 in steps of 1/48); skipFirst drops u=0
            // when that point was already added as the end of the previous piece.
            for (int i = skipFirst ? 1 : 0; i <= 48; i++)
            {
                double u = i / 48.0, v = 1 - u;
                // Cubic Bézier in Bernstein form, using the same control points as the drawn tube
                // geometries.
                double x = v * v * v * p0.X + 3 * v * v * u * c1.X + 3 * v * u * u * c2.X + u * u * u * p3.X;
                double y = v * v * v * p0.Y + 3 * v * v * u * c1.Y + 3 * v * u * u * c2.Y + u * u * u * p3.Y;
                AddPt(new Point(x, y));
            }
        }

        Cubic(new Point(270, 322), new Point(270, 240), new Point(75, 292), new Point(75, 186), false);
        // Everything before this distance lies on the hot tube; particles there use the hot
        // colour.
        _hotEnd = _len;                  // fim do trecho quente
        // Straight segments through the radiators; particles are hidden on them because they fall
        // outside both tube ranges.
        AddPt(new Point(75, 105));       // sobe pelo 1º radiador
        AddPt(new Point(565, 105));      // atravessa até o 2º
        AddPt(new Point(565, 186));      // volta por dentro do 2º radiador
        _coolStart = _len;               // início do trecho frio
        // Starts at (565,186), which was just added, hence skipFirst.
        Cubic(new Point(565, 186), new Point(565, 292), new Point(330, 240), new Point(330, 322), true);
        _coolEnd = _len;
        AddPt(new Point(300, 360));      // curva na base
        // Ends at the first sampled point, so the path closes and distances wrapped modulo _len
        // run around without a gap.
        AddPt(new Point(270, 322));      // volta à bomba
    }

    /// <summary>
    /// Parallel lists: _cum[i] is the path length from the first point to _pts[i].
    /// </summary>
    private readonly List<Point> _pts = new();
    private readonly List<double> _cum = new();

    private void AddPt(Point p)
    {
        // The first point adds no length, so _cum starts at 0.
        if (_pts.Count > 0) _len += (p - _pts[^1]).Length;
        _pts.Add(p);
        _cum.Add(_len);
    }

    private (Point P, Vector N) At(double s)
    {
        // Wraps any distance, including negative ones, into [0, _len).
        s %= _len; if (s < 0) s += _len;
        // Binary search keeps _cum[lo] <= s and narrows until lo and hi are adjacent, giving the
        // segment that contains s.
        int lo = 0, hi = _cum.Count - 1;
        while (lo < hi - 1)
        {
            int mid = (lo + hi) / 2;
            if (_cum[mid] <= s) lo = mid; else hi = mid;
        }
        double seg = _cum[hi] - _cum[lo];
        // Repeated points make zero-length segments; they give t=0 instead of a division by zero.
        double t = seg > 0 ? (s - _cum[lo]) / seg : 0;
        var n = _pts[hi] - _pts[lo];
        if (n.Length > 0) n.Normalize();
        // Returns the interpolated point and the unit direction of its segment, which the caller
        // turns into a normal.
        return (_pts[lo] + (_pts[hi] - _pts[lo]) * t, n);
    }

    // ---------- Render ----------
    private DrawingGroup _static;

    protected override void OnRender(DrawingContext dc)
    {
        double aw = ActualWidth, ah = ActualHeight;
        // Too small to draw meaningfully; nothing is rendered below 50 units either way.
        if (aw < 50 || ah < 50) return;

        // Uniform fit with centring: a 1280×600 element gives s=min(2,1)=1 and a horizontal offset
        // of (1280-640)/2 = 320.
        double s = Math.Min(aw / W, ah / H);
        dc.PushTransform(new TranslateTransform((aw - W * s) / 2, (ah - H * s) / 2));
        dc.PushTransform(new ScaleTransform(s, s));

        var hot = !_live ? Palette.Idle : HasCpuT ? Palette.Temp(_cpuT) : Palette.Cpu;
        // Cool side is shown 18 °C below the CPU, but never below 22 °C; without a temperature it
        // is the CPU colour blended halfway to blue.
        var cool = !_live ? Palette.Idle : HasCpuT ? Palette.Temp(Math.Max(22, _cpuT - 18)) : Palette.Lerp(Palette.Cpu, Palette.Hex("#3B82F6"), 0.5);

        // Built once and reused until SetMemorySlots clears it.
        _static ??= BuildStatic();
        dc.DrawDrawing(_static);

        // Draw order sets layering: radiator, then fans and board, then tubes, pump and labels on
        // top.
        DrawRadiator(dc, hot, cool);

        // Fans + DRAM primeiro; por cima a texto do cooler fica legível
        DrawFan(dc, FanA, _fanAngle, _fanRps, 1.0, hot);
        DrawFan(dc, FanB, _fanAngle + 17, _fanRps, 1.0, hot);
        DrawBoardDynamic(dc);
        DrawGpu(dc);

        DrawTube(dc, _hotTube, hot, 0);
        DrawTube(dc, _coolTube, cool, _coolStart);
        DrawTubeParticles(dc, hot, cool);
        DrawFittings(dc);
        DrawPump(dc, hot);
        DrawLabels(dc);

        // Two pops match the translate and scale pushed above.
        dc.Pop();
        dc.Pop();
    }

    // -------- Parte estática (congelada, desenhada uma vez) --------
    private DrawingGroup BuildStatic()
    {
        var group = new DrawingGroup();
        using (var dc = group.Open())
        {
            // Placa-mãe (silkscreen/PCB)
            var pcb = new LinearGradientBrush(Palette.Hex("#0D141E"), Palette.Hex("#090D14"), 90);
            dc.DrawRoundedRectangle(pcb, Draw.Pen(Palette.Hex("#18212E"), 1.2, 1, PenLineCap.Round), new Rect(36, 238, 568, 354), 18, 18);

            // Trilhas decorativas
            var rnd = new Random(7);
            // The fixed seed above makes the decorative traces land in the same places every time
            // the static layer is rebuilt.
            var trace = Draw.Pen(Palette.Hex("#123040"), 1.1, 0.75, PenLineCap.Round);
            var trace2 = Palette.Brush(Palette.Hex("#1B4152"), 0.9);
            for (int i = 0; i < 46; i++)
            {
                double x = 48 + rnd.NextDouble() * 540, y = 250 + rnd.NextDouble() * 250;
                double l1 = 20 + rnd.NextDouble() * 60, l2 = 10 + rnd.NextDouble() * 40;
                bool horiz = rnd.Next(2) == 0;
                var p0 = new Point(x, y);
                var p1 = horiz ? new Point(x + l1, y) : new Point(x, y + l1);
                var p2 = horiz ? new Point(p1.X + l2 * 0.7, p1.Y + l2 * 0.7) : new Point(p1.X + l2 * 0.7, p1.Y + l2 * 0.7);
                dc.DrawLine(trace, p0, p1);
                dc.DrawLine(trace, p1, p2);
                dc.DrawEllipse(trace2, null, p0, 1.8, 1.8);
                dc.DrawEllipse(trace2, null, p2, 1.8, 1.8);
            }

            var metal = new LinearGradientBrush(Palette.Hex("#273246"), Palette.Hex("#141B27"), 90);
            var pio = Draw.Pen(Palette.Hex("#2C384C"), 1, 1, PenLineCap.Round);
            // CPU
            dc.DrawRoundedRectangle(metal, pio, new Rect(205, 252, 190, 30), 6, 6);
            // Pin lines every 8 units across the CPU package; the slot and Super I/O below repeat
            // the pattern.
            for (double a = 214; a < 390; a += 8) dc.DrawLine(Draw.Pen(Palette.Hex("#0E131C"), 1.5, 0.8, PenLineCap.Round), new Point(a, 256), new Point(a, 278));
            // Slot vertical
            dc.DrawRoundedRectangle(metal, pio, new Rect(172, 300, 26, 190), 6, 6);
            for (double a = 308; a < 486; a += 8) dc.DrawLine(Draw.Pen(Palette.Hex("#0E131C"), 1.5, 0.8, PenLineCap.Round), new Point(176, a), new Point(194, a));
            // Super I/O
            dc.DrawRoundedRectangle(new LinearGradientBrush(Palette.Hex("#222C3D"), Palette.Hex("#131A26"), 90), pio, new Rect(52, 330, 106, 24), 5, 5);
            for (double a = 60; a < 152; a += 6) dc.DrawLine(Draw.Pen(Palette.Hex("#0E131C"), 1.2, 0.7, PenLineCap.Round), new Point(a, 334), new Point(a, 350));
            // Chipset
            dc.DrawRoundedRectangle(new LinearGradientBrush(Palette.Hex("#1F2939"), Palette.Hex("#111722"), 45), pio, new Rect(66, 392, 78, 78), 8, 8);
            dc.DrawEllipse(null, pio, new Point(105, 431), 22, 22);

            // Soquete com pontos de solda nas quatro bordas + slots de DRAM.
            // O preenchimento dos módulos é desenhado por cima a cada quadro.
            dc.DrawRoundedRectangle(Palette.Brush(Palette.Hex("#0B1018")), new Pen(Palette.Brush(Palette.Hex("#222C3B")), 1.5), new Rect(210, 305, 180, 180), 8, 8);
            var pads = Palette.Brush(Palette.Hex("#6B7A90"), 0.35);
            for (int i = 0; i < 30; i++)
            {
                // 30 pads spread evenly from 220 to 380 (160/29 apart), used for both the
                // horizontal rows and, shifted by 85, the vertical rows.
                double a = 220 + i * 160 / 29.0;
                foreach (double yy in new[] { 312, 318, 472, 478 }) dc.DrawEllipse(pads, null, new Point(a, yy), 0.9, 0.9);
                foreach (double xx in new[] { 217, 223, 377, 383 }) dc.DrawEllipse(pads, null, new Point(xx, a + 85), 0.9, 0.9);
            }
            // Slot outlines come from the current DIMM layout, which is why SetMemorySlots must
            // clear the cache.
            foreach (var x in _ramX)
                dc.DrawRoundedRectangle(Palette.Brush(Palette.Hex("#111823")), Draw.Pen(Palette.Hex("#263042"), 1, 1, PenLineCap.Round),
                    new Rect(x, 300, _ramW, 180), 3, 3);

            // Base da GPU, terminação lateral e aberturas dos fans
            dc.DrawRoundedRectangle(new LinearGradientBrush(Palette.Hex("#1C2433"), Palette.Hex("#0F141E"), 90),
                Draw.Pen(Palette.Hex("#2A3446"), 1.2, 1, PenLineCap.Round), new Rect(56, 512, 528, 70), 10, 10);  // base
            dc.DrawRoundedRectangle(new LinearGradientBrush(Palette.Hex("#3A4558"), Palette.Hex("#1C2330"), 0),
                null, new Rect(582, 504, 10, 86), 2, 2);                                                       // terminação
            foreach (var f in new[] { GpuFanA, GpuFanB })
                dc.DrawEllipse(Palette.Brush(Palette.Hex("#06090E")), Draw.Pen(Palette.Hex("#2A3446"), 1.2, 1, PenLineCap.Round), f, 30, 30);

            // Sombra atrás do radiador
            dc.DrawRoundedRectangle(Palette.Brush(Colors.Black, 0.35), null, new Rect(54, 36, 532, 152), 14, 14);

            // Tanques laterais de alumínio do radiador
            var alu = new LinearGradientBrush(Palette.Hex("#2A3548"), Palette.Hex("#131A26"), 0);
            dc.DrawRoundedRectangle(alu, Draw.Pen(Palette.Hex("#334155"), 1, 1, PenLineCap.Round), new Rect(56, 28, 34, 154), 8, 8);
            dc.DrawRoundedRectangle(alu, Draw.Pen(Palette.Hex("#334155"), 1, 1, PenLineCap.Round), new Rect(550, 28, 34, 154), 8, 8);

            // Fundo do núcleo do radiador
            dc.DrawRectangle(Palette.Brush(Palette.Hex("#090D14")), null, Core);
        }
        // Frozen so the whole static layer is drawn as one immutable drawing each frame.
        group.Freeze();
        return group;
    }

    // Radiador — degradê quente → frio, bolhas animadas, aletas e tanques
    private void DrawRadiator(DrawingContext dc, Color hot, Color cool)
    {
        // Horizontal gradient: hot on the left, where the hot tube enters, fading to cool on the
        // right.
        var grad = new LinearGradientBrush(Palette.WithAlpha(hot, 0.34), Palette.WithAlpha(cool, 0.22), 0);
        grad.Freeze();
        dc.DrawRectangle(grad, null, Core);

        // Bolhas dentro do radiador (vetor quente → frio)
        dc.PushClip(new RectangleGeometry(Core));
        // 90 bubbles move right with _flow and wrap within the core width; Hash gives each one a
        // fixed lane offset, height and size so they do not flicker between frames.
        for (int i = 0; i < 90; i++)
        {
            double laneX = (i / 90.0 * Core.Width + _flow * 0.9 + Hash(i, 3) * 40) % Core.Width;
            double x = Core.Left + laneX;
            double y = Core.Top + 6 + Hash(i, 1) * (Core.Height - 12);
            // Colour follows horizontal position, matching the hot-to-cool gradient under it.
            var col = Palette.Lerp(hot, cool, (x - Core.Left) / Core.Width);
            double sz = 1.1 + Hash(i, 2) * 1.4;
            dc.DrawEllipse(Palette.Brush(col, 0.22), null, new Point(x, y), sz * 3, sz * 1.6);
            dc.DrawEllipse(Palette.Brush(Palette.Lerp(col, Colors.White, 0.4), 0.9), null, new Point(x, y), sz, sz);
        }

        var wave = Draw.Pen(Palette.Hex("#1A2230"), 1.3, 0.85, PenLineCap.Flat);
        for (double x = Core.Left + 2; x < Core.Right; x += 4.2)
            dc.DrawLine(wave, new Point(x, Core.Top), new Point(x, Core.Bottom));
        var fin = Draw.Pen(Palette.Hex("#273246"), 1, 0.7, PenLineCap.Flat);
        for (double y = Core.Top + 11; y < Core.Bottom; y += 19)
            dc.DrawLine(fin, new Point(Core.Left, y), new Point(Core.Right, y));
        // Pops the core clip before the tanks, which sit outside the core.
        dc.Pop();

        // Flanges / tanques
        var tank = new LinearGradientBrush(Palette.Hex("#2C3749"), Palette.Hex("#161D29"), 90);
        dc.DrawRoundedRectangle(tank, null, new Rect(90, 30, 460, 9), 3, 3);
        dc.DrawRoundedRectangle(tank, null, new Rect(90, 173, 460, 9), 3, 3);
    }

    // Fan em close com RPM real (giro + borrão de velocidade)
    private void DrawBlades(DrawingContext dc, Point c, double angle, double rps, double s, int count, Color led)
    {
        // Angular offset between trail copies grows with speed but is capped at 14 degrees.
        var motion = Math.Min(14, rps * 4);
        var solid = Palette.Brush(Palette.Hex("#1E2838"), 0.94);
        var edge = Draw.Pen(led, 1 / s, _live ? 0.45 : 0.15, PenLineCap.Round);
        // lâminas da frente + rasto translúcido defasado atrás = borrão de velocidade
        for (int trail = rps > 1.2 ? 2 : 0; trail >= 0; trail--)
        {
            var shift = trail * motion;
            var brush = trail == 0 ? solid : Palette.Brush(Palette.Hex("#3A4A63"), 0.18);
            for (int i = 0; i < count; i++)
            {
                var tg = new TransformGroup();
                tg.Children.Add(new ScaleTransform(s, s));
                // Scale, then rotate, then translate: the blade is defined around the hub at the
                // origin, so it turns about the hub before being moved to c.
                tg.Children.Add(new RotateTransform(angle - shift + i * 360.0 / count));
                tg.Children.Add(new TranslateTransform(c.X, c.Y));
                dc.PushTransform(tg);
                dc.DrawGeometry(brush, trail == 0 ? edge : null, _blade);
                dc.Pop();
            }
        }
    }

    /// <summary>Um fan 120 mm: parafusos nos cantos, sombra e LED halo.</summary>
    private void DrawFan(DrawingContext dc, Point c, double angle, double rps, double s, Color led)
    {
        // Half-width of the frame; the frame spans 124 units at scale 1.
        const double R = 62;
        dc.DrawRoundedRectangle(Palette.Brush(Palette.Hex("#0E131C"), 0.96), Draw.Pen(Palette.Hex("#222C3B"), 1.2, 1, PenLineCap.Round),
            new Rect(c.X - R * s, c.Y - R * s, R * 2 * s, R * 2 * s), 14 * s, 14 * s);

        // Four corner screws at ±52 from the centre.
        for (int i = -1; i <= 1; i += 2)
            for (int j = -1; j <= 1; j += 2)
                dc.DrawEllipse(Palette.Brush(Palette.Hex("#070A10")), Draw.Pen(Palette.Hex("#2A3444"), 1, 1, PenLineCap.Round),
                    new Point(c.X + i * 52 * s, c.Y + j * 52 * s), 4.5 * s, 4.5 * s);

        dc.DrawEllipse(Palette.Brush(Palette.Hex("#04070B"), 0.55), null, c, 57 * s, 57 * s);

        // LED ring + halo
        var glow = _live ? 1.0 : 0.35;
        // Three strokes on the same circle, wide and faint to thin and strong, build the glow;
        // each is dimmed to 35 % when not live.
        dc.DrawEllipse(null, Draw.Pen(led, 13 * s, 0.06 * glow, PenLineCap.Round), c, 57.5 * s, 57.5 * s);
        dc.DrawEllipse(null, Draw.Pen(led, 7 * s, 0.15 * glow, PenLineCap.Round), c, 57.5 * s, 57.5 * s);
        dc.DrawEllipse(null, Draw.Pen(led, 2.4 * s, 0.95 * glow, PenLineCap.Round), c, 57.5 * s, 57.5 * s);

        // Nine blades for the radiator fans; the GPU fans pass seven.
        DrawBlades(dc, c, angle, rps, s, 9, led);
        var hubv = new RadialGradientBrush(Palette.Hex("#273246"), Palette.Hex("#0B0F15")) { GradientOrigin = new Point(0.35, 0.3) };
        hubv.Freeze();
        dc.DrawEllipse(hubv, Draw.Pen(Palette.Hex("#334155"), 1, 1, PenLineCap.Round), c, 17 * s, 17 * s);
        dc.DrawEllipse(Palette.Brush(led, 0.85 * glow), null, c, 5 * s, 5 * s);
    }

    // Placa + chapa + DRAM vivas
    private void DrawBoardDynamic(DrawingContext dc)
    {
        // DIMMs: barra do uso de memória (do chão) + marca de módulo presente
        var ram = Palette.Ram;
        // Usage bar height out of 170: 40 % gives 68, so the bar runs from y=407 up to the slot
        // bottom at 475.
        double fill = 170 * Math.Clamp(_mem / 100, 0, 1);
        // Narrow slots use a smaller inset so the bar keeps some width.
        double gw = _ramW, m = gw >= 14 ? 3 : 2;
        var gradRam = new LinearGradientBrush(Palette.WithAlpha(ram, _live ? 0.9 : 0.2), Palette.WithAlpha(Palette.Hex("#8B5CF6"), _live ? 0.7 : 0.15), 90);
        gradRam.Freeze();
        // Only populated slots get the bar, the top mark and the glow.
        for (int k = 0; k < _ramX.Length; k++) if (_ramOn[k])
        {
        double x = _ramX[k];
                // Fills under half a unit are skipped.
                if (fill > 0.5) dc.DrawRoundedRectangle(gradRam, null, new Rect(x + m, 475 - fill, gw - 2 * m, fill), 2, 2);
                dc.DrawRoundedRectangle(Palette.Brush(ram, _live ? 0.95 : 0.25), null, new Rect(x + 2, 302, gw - 4, 4), 2, 2);
                if (_live) dc.DrawRoundedRectangle(Palette.Brush(ram, 0.18), null, new Rect(x - 3, 296, gw + 6, 14), 6, 6);
            }

        // Sensores da placa-mãe
        var hasBrd = Has(_t?.BoardTemp);
        Badge(dc, new Rect(480, 300, 112, 54), "PLACA", hasBrd ? V(_brd, "°C") : "--", hasBrd ? Palette.Temp(_brd) : Palette.Idle);
        var bfan = Palette.BoardFanRpm(_t);
        // Shows RPM only when live and reported; the accent colour follows live state alone.
        Badge(dc, new Rect(480, 364, 112, 54), "FANS", _live && bfan is { } fr ? $"{fr} rpm" : "--", _live ? Palette.Cpu : Palette.Idle);
        var hasMem = Has(_t?.MemLoad);
        // Title carries the module count when SetMemorySlots reported one.
        Badge(dc, new Rect(480, 428, 112, 54), _ramSticks > 0 ? $"RAM ×{_ramSticks}" : "RAM", hasMem ? V(_mem, "%") : "--", hasMem ? Palette.Ram : Palette.Idle);
    }

    private void Badge(DrawingContext dc, Rect r, string title, string value, Color c)
    {
        dc.DrawRoundedRectangle(Palette.Brush(Palette.Hex("#0B1119"), 0.9), Draw.Pen(Palette.Hex("#1E293B"), 1, 1, PenLineCap.Round), r, 10, 10);
        // Thin coloured bar at the left edge that signals the sensor state.
        dc.DrawRoundedRectangle(Palette.Brush(c, 0.9), null, new Rect(r.Left + 10, r.Top + 12, 3, r.Height - 24), 1.5, 1.5);
        Draw.Text(dc, this, title, 9, Palette.Brush(Palette.Hex("#7C8BA1")), new Point(r.Left + 20, r.Top + 10), Draw.Semi, 0, 0, 1);
        Draw.Text(dc, this, value, 17, Palette.Brush(Palette.Hex("#F1F5F9")), new Point(r.Left + 20, r.Top + 23), Draw.Bold);
    }

    // GPU — dois fans + barra de carga (sem bolhas de fluido)
    private void DrawGpu(DrawingContext dc)
    {
        var has = Has(_t?.GpuTemp);
        // Temperature colour when known; otherwise the GPU colour when live, or idle grey.
        var col = has ? Palette.Temp(_gpuT) : (_live ? Palette.Gpu : Palette.Idle);

        // Linha de borda da GPU (halo + traço)
        dc.DrawLine(Draw.Pen(col, 6, _live ? 0.12 : 0.05, PenLineCap.Round), new Point(72, 515), new Point(568, 515));
        dc.DrawLine(Draw.Pen(col, 2, _live ? 0.85 : 0.3, PenLineCap.Round), new Point(72, 515), new Point(568, 515));

        // Fans da GPU
        foreach (var f in new[] { GpuFanA, GpuFanB })
        {
            // Small fans at scale 0.47 with seven blades; the second is offset by 23 degrees so
            // both do not look identical.
            DrawBlades(dc, f, f == GpuFanA ? _gpuFanAngle : _gpuFanAngle + 23, _gpuFanRps, 0.47, 7, col);
            dc.DrawEllipse(Palette.Brush(Palette.Hex("#141B27")), Draw.Pen(Palette.Hex("#334155"), 1, 1, PenLineCap.Round), f, 8, 8);
        }

        // Textos
        var name = _t?.GpuName is { Length: > 0 } ? _t.GpuName : "GPU";
        Draw.Text(dc, this, name, 12, Palette.Brush(Palette.Hex("#CBD5E1")), new Point(254, 521), Draw.Semi);
        // The measured temperature text width positions the subtitle right after it.
        var dim = Draw.Text(dc, this, has ? V(_gpuT, "°C") : "--", 22, Palette.Brush(col), new Point(254, 535), Draw.Bold);
        var gfan = Palette.GpuFanRpm(_t);
        var sub = _live
            ? (Has(_t?.GpuLoad) ? "Uso " + V(_gpuL, "%") : "Uso —") + (gfan is { } rpm ? $"  ·  fans {rpm} rpm" : "")
            : "";
        Draw.Text(dc, this, sub, 11, Palette.Brush(Palette.Hex("#7C8BA1")), new Point(254 + dim.Width + 12, 545));

        // Barra de carga
        var bar = new Rect(254, 570, 312, 4);
        dc.DrawRoundedRectangle(Palette.Brush(Palette.Hex("#1A2230")), null, bar, 3, 3);
        // Load bar hidden below half a percent or when not live.
        if (_live && _gpuL > 0.5)
            dc.DrawRoundedRectangle(Palette.Brush(Palette.Gpu), null, new Rect(bar.X, bar.Y, bar.Width * Math.Clamp(_gpuL / 100, 0, 1), bar.Height), 3, 3);
    }

    // Mangueiras: tubo de acrílico + fluido + ondulação animada
    private void DrawTube(DrawingContext dc, Geometry tube, Color fluid, double startDistance)
    {
        // Stacked strokes from widest to narrowest give the outer wall, the dark interior, the
        // fluid and a highlight.
        dc.DrawGeometry(null, Draw.Pen(Palette.Hex("#3A475C"), 25, 0.55, PenLineCap.Round), tube);
        dc.DrawGeometry(null, Draw.Pen(Palette.Hex("#070B11"), 21, 0.9, PenLineCap.Round), tube);
        dc.DrawGeometry(null, Draw.Pen(fluid, 17, _live ? 0.42 : 0.18, PenLineCap.Round), tube);
        dc.DrawGeometry(null, Draw.Pen(Palette.Lerp(fluid, Colors.White, 0.35), 6, _live ? 0.28 : 0.1, PenLineCap.Round), tube);

        if (_live)
        {
            // WPF dash lengths and offsets are in multiples of the pen thickness, so dividing by
            // the thickness 4 makes the dashes move one unit per unit of _flow; startDistance
            // keeps the cool tube in phase with its place on the loop.
            var speed = new DashStyle(new[] { 1.4, 2.6 }, -(_flow - startDistance) / 4);
            var ripple = new Pen(Palette.Brush(Palette.Lerp(fluid, Colors.White, 0.25), 0.75), 4)
            { DashStyle = speed, DashCap = PenLineCap.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            dc.DrawGeometry(null, ripple, tube);
        }
    }

    private void DrawTubeParticles(DrawingContext dc, Color hot, Color cool)
    {
        if (!_live) return;
        const int count = 120;
        for (int i = 0; i < count; i++)
        {
            // 120 particles evenly spaced along the loop, shifted by _flow plus a small fixed
            // jitter, wrapped into [0, _len).
            double s = ((i / (double)count) * _len + _flow + Hash(i, 5) * 9) % _len;
            bool onHot = s < _hotEnd, onCool = s >= _coolStart && s < _coolEnd;
            // Positions on the radiator segments are skipped, since those lines are hidden behind
            // the radiator.
            if (!onHot && !onCool) continue; // só nos tubos, não dentro do radiador
            var (p, tan) = At(s);
            // Perpendicular to the path; particles spread up to 5.5 units either side of the
            // centre line.
            var n = new Vector(-tan.Y, tan.X);
            p += n * ((Hash(i, 6) - 0.5) * 11);
            var col = onHot ? hot : cool;
            double sz = 1.0 + Hash(i, 7) * 1.5;
            dc.DrawEllipse(Palette.Brush(col, 0.30), null, p, sz * 2.6, sz * 2.6);
            dc.DrawEllipse(Palette.Brush(Palette.Lerp(col, Colors.White, 0.55), 0.95), null, p, sz, sz);
        }
    }

    private void DrawFittings(DrawingContext dc)
    {
        var cap = new LinearGradientBrush(Palette.Hex("#4B5870"), Palette.Hex("#1E2633"), 0);
        cap.Freeze();
        var outline = Draw.Pen(Palette.Hex("#5B6A84"), 0.8);
        // Caps at the radiator ends and at the pump ends of both tubes.
        foreach (var r in new[] { new Rect(62, 176, 26, 16), new Rect(552, 176, 26, 16), new Rect(257, 304, 26, 20), new Rect(317, 304, 26, 20) })
            dc.DrawRoundedRectangle(cap, outline, r, 4, 4);
    }

    // Bomba: anel de LED, anel de fluxo e arco com a carga do CPU
    private void DrawPump(DrawingContext dc, Color c)
    {
        var glow = _live ? 1.0 : 0.35;
        // Shadow offset 7 units down under the pump body.
        dc.DrawEllipse(Palette.Brush(Colors.Black, 0.45), null, new Point(Pump.X, Pump.Y + 7), 84, 84);

        var body = new RadialGradientBrush(Palette.Hex("#2B3547"), Palette.Hex("#0C1018"))
        { GradientOrigin = new Point(0.3, 0.25), RadiusX = 0.7, RadiusY = 0.7 };
        body.Freeze();
        dc.DrawEllipse(body, null, Pump, 77, 77);
        // Highlight metálico da casca (chanfro superior)
        var hl = new LinearGradientBrush(Palette.WithAlpha(Colors.White, 0.28), Palette.WithAlpha(Colors.White, 0), 60);
        hl.Freeze();
        dc.DrawEllipse(null, new Pen(hl, 1.6), Pump, 76.5, 76.5);

        // LED ring
        dc.DrawEllipse(null, Draw.Pen(c, 16, 0.06 * glow, PenLineCap.Round), Pump, 69, 69);
        dc.DrawEllipse(null, Draw.Pen(c, 8, 0.16 * glow, PenLineCap.Round), Pump, 69, 69);
        dc.DrawEllipse(null, Draw.Pen(c, 3.5, 0.95 * glow, PenLineCap.Round), Pump, 69, 69);

        // Anel de fluxo
        var flow = new Pen(Palette.Brush(c, 0.5 * glow), 2)
        { DashStyle = new DashStyle(new[] { 0.6, 3.4 }, -_flow / 6), DashCap = PenLineCap.Round };
        dc.DrawEllipse(null, flow, Pump, 63, 63);

        // Disco interno
        var inner = new RadialGradientBrush(Palette.Hex("#111A2B"), Palette.Hex("#03050A"))
        { GradientOrigin = new Point(0.5, 0.3) };
        inner.Freeze();
        dc.DrawEllipse(inner, Draw.Pen(Palette.Hex("#1E293B"), 1.2, 1, PenLineCap.Round), Pump, 57, 57);

        // Anel de "carga" (trilho + arco de progresso)
        dc.DrawGeometry(null, Draw.Pen(Palette.Hex("#172131"), 3.5), Draw.Arc(Pump, 50, 135, 405));
        double load = Math.Clamp(_cpuL / 100, 0, 1);
        if (_live && load > 0.005)
        {
            var arc = Draw.Arc(Pump, 50, 135, 135 + 270 * load);
            dc.DrawGeometry(null, Draw.Pen(c, 8, 0.15), arc);
            dc.DrawGeometry(null, Draw.Pen(c, 3.5, 1), arc);
        }

        // Rótulos internos
        Draw.Text(dc, this, "CPU", 10, Palette.Brush(Palette.Hex("#7C8BA1")), new Point(Pump.X, Pump.Y - 30), Draw.Semi, 0.5, 0.5, 1);
        // The measured number width places the °C unit just right of the centred temperature.
        var num = Draw.Text(dc, this, HasCpuT ? V(_cpuT, "") : "--", 40, Palette.Brush(Palette.Hex("#F8FAFC")), new Point(Pump.X - 4, Pump.Y + 2), Draw.Bold, 0.5, 0.5);
        Draw.Text(dc, this, "°C", 13, Palette.Brush(c), new Point(Pump.X - 4 + num.Width / 2 + 1, Pump.Y - 14), Draw.Semi);
        Draw.Text(dc, this, Has(_t?.CpuLoad) ? V(_cpuL, "%") : "", 12, Palette.Brush(c), new Point(Pump.X, Pump.Y + 32), Draw.Semi, 0.5, 0.5);
    }

    private void DrawLabels(DrawingContext dc)
    {
        var lbl = Palette.Brush(Palette.Hex("#5B6B82"));
        var cpuName = _t?.CpuName is { Length: > 0 } ? _t.CpuName : "CPU";
        Draw.Text(dc, this, cpuName, 11, lbl, new Point(Pump.X, 496), Draw.Semi, 0.5, 0.5);

        if (_live)
        {
            var fan = Palette.BoardFanRpm(_t);
            // When live, only the radiator caption is drawn, with fan RPM if reported, and the
            // waiting notice is skipped.
            Draw.Text(dc, this, fan is { } v ? $"RADIADOR  ·  {v} RPM" : "RADIADOR", 9.5, lbl, new Point(320, 200), Draw.Semi, 0.5, 0.5, 1);
            return;
        }

        // Aviso enquanto ainda não há dados
        var pill = new Rect(205, 190, 230, 34);
        dc.DrawRoundedRectangle(Palette.Brush(Palette.Hex("#0E131C"), 0.95),
            Draw.Pen(Palette.Hex("#334155"), 1, 1, PenLineCap.Round), pill, 17, 17);
        // Brightness swings between 0.45 and 1.0; it animates only while frames are being
        // rendered.
        var pulse = 0.45 + 0.55 * Math.Abs(Math.Sin(_clock.Elapsed.TotalSeconds * 2.5));
        dc.DrawEllipse(Palette.Brush(Palette.Hex("#F59E0B"), pulse), null, new Point(pill.Left + 20, pill.Top + 17), 4, 4);
        Draw.Text(dc, this, "Aguardando o driver...", 12.5, Palette.Brush(Palette.Hex("#CBD5E1")), new Point(pill.Left + 34, pill.Top + 17), Draw.Semi, 0, 0.5);
    }

    // ---------- Util ----------
    private static double Hash(int i, int salt) => ((Math.Sin(i * 12.9898 + salt * 78.233) * 43758.5453) % 1 + 1) % 1;
}
