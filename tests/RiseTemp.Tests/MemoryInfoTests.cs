using RiseTemp.UI;

namespace RiseTemp.Tests;

public class MemoryInfoTests
{
    [Fact]
    public void ResumoDosPentesESlots()
    {
        // A false entry is a free slot. A zero size, a zero speed or no free slot drops that
        // segment.
        Assert.Equal("1 pente  ·  8 GB  ·  3200 MT/s  ·  1 slot livre",
            new MemoryInfo(1, 2, new[] { true, false }, 8L << 30, 3200).Summary);
        Assert.Equal("2 pentes  ·  32 GB  ·  6000 MT/s  ·  2 slots livres",
            new MemoryInfo(2, 4, new[] { false, true, false, true }, 32L << 30, 6000).Summary);
        Assert.Equal("4 pentes", new MemoryInfo(4, 4, new[] { true, true, true, true }, 0, 0).Summary);
        Assert.Equal("", MemoryInfo.Unknown.Summary);
    }
}
