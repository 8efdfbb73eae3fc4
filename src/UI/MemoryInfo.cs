/*
 * Reads the installed memory modules and the board's slot count from WMI on a background thread.
 * It returns a record with a per-slot occupancy guess and a one-line summary. Load first counts
 * modules, sums their capacity and keeps the highest clock, then queries the slot arrays and
 * decides which slot indexes to mark as filled. Finding no modules, or any WMI failure outside the
 * slot query, yields Unknown. Unknown has Sticks 0, so Known is false and Summary is empty.
 */
using System.Management;

namespace RiseTemp.UI;

// Pentes de memória instalados (WMI Win32_PhysicalMemory) e os slots da placa (Win32_PhysicalMemoryArray). Informação estática — basta ler uma vez.
internal sealed record MemoryInfo(int Sticks, int Slots, bool[] Populated, long TotalBytes, int SpeedMTs) {
    /// <summary>
    /// Fallback that draws two filled slots but reports zero modules, capacity and speed.
    /// </summary>
    public static readonly MemoryInfo Unknown = new(0, 2, new[] { true, true }, 0, 0);

    public bool Known => Sticks > 0;

    public string Summary {
        get {
            if (!Known) { return ""; }
            var parts = new List<string> { Sticks == 1 ? "1 pente" : $"{Sticks} pentes" };
            // The byte total is divided by 2^30 and rounded to the nearest whole number, so
            // 17179869184 bytes shows as "16 GB".
            if (TotalBytes > 0) { parts.Add($"{Math.Round(TotalBytes / 1073741824.0)} GB"); }
            if (SpeedMTs > 0) { parts.Add($"{SpeedMTs} MT/s"); }
            // With 2 modules in 4 slots this adds "2 slots livres"; with one free slot, both
            // plural suffixes are dropped.
            if (Slots > Sticks) { parts.Add($"{Slots - Sticks} slot{(Slots - Sticks > 1 ? "s" : "")} livre{(Slots - Sticks > 1 ? "s" : "")}"); }
            return string.Join("  ·  ", parts);
        }
    }

    public static Task<MemoryInfo> LoadAsync() => Task.Run(Load);

    private static MemoryInfo Load() {
        try {
            int sticks = 0, speed = 0;
            long total = 0;
            using (var searcher = new ManagementObjectSearcher("SELECT Capacity, Speed, ConfiguredClockSpeed FROM Win32_PhysicalMemory")) {
                foreach (ManagementObject mo in searcher.Get()) using (mo) {
                    sticks++;
                    total += ToLong(mo["Capacity"]);
                    int clock = (int)ToLong(mo["ConfiguredClockSpeed"]);
                    // A missing or zero configured clock makes ToLong return 0, so the rated Speed
                    // is used instead; across modules the highest value wins.
                    if (clock <= 0) { clock = (int)ToLong(mo["Speed"]); }
                    if (clock > speed) { speed = clock; }
                }
            }
            if (sticks == 0) { return Unknown; }

            int slotsTotal = 0;
            // Slot query errors are ignored, so slotsTotal stays 0 and is then replaced by the
            // module count.
            try {
                using var arr = new ManagementObjectSearcher("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray");
                foreach (ManagementObject o in arr.Get()) using (o) { slotsTotal += (int)ToLong(o["MemoryDevices"]); }
            } catch { }
            // A slot count smaller than the module count or above 8 is discarded; for example, 16
            // slots with 2 modules becomes 2 slots, both filled.
            if (slotsTotal < sticks || slotsTotal > 8) { slotsTotal = sticks; }
            // Only the stored module count is capped at 8; the total and speed above still include
            // every module read.
            sticks = Math.Min(sticks, 8);

            // Mapeia os pentes para os slots: todos ocupados; metade ocupada → slots alternados
            // (índices ímpares); nos demais casos, os primeiros slots.
            var populated = new bool[slotsTotal];
            // Examples: 2 modules in 4 slots mark indexes 1 and 3; 3 modules in 4 slots mark
            // indexes 0, 1 and 2.
            if (sticks == slotsTotal) {
                Array.Fill(populated, true);
            } else if (sticks * 2 == slotsTotal) {
                for (int i = 1; i < slotsTotal; i += 2) { populated[i] = true; }
            } else {
                for (int i = 0; i < sticks; i++) { populated[i] = true; }
            }
            return new MemoryInfo(sticks, slotsTotal, populated, total, speed);
        } catch (Exception ex) {
            RiseTemp.Diagnostics.AppLog.Warn("Não foi possível ler os pentes de memória (WMI)", ex);
            return Unknown;
        }
    }

    /// <summary>
    /// Null or non-convertible values give 0. A string that cannot be parsed throws, and the
    /// enclosing catch handles it.
    /// </summary>
    private static long ToLong(object? v) => v is IConvertible c ? (long)System.Convert.ToDouble(c) : 0;
}
