using RiseTemp.Shared;

namespace RiseTemp.UI;

// Anel das últimas leituras (no máximo Capacity amostras; a mais antiga sai primeiro).
public sealed class TelemetryHistory {
    public const int Capacity = 180;
    private readonly List<Telemetry> _items = new();
    public IReadOnlyList<Telemetry> Items => _items;

    public void Add(Telemetry t) {
        _items.Add(t);
        // Each Add exceeds capacity by at most one, so dropping the oldest once keeps Count at or
        // below 180.
        if (_items.Count > Capacity) { _items.RemoveAt(0); }
    }
}
