using HidSharp;

namespace RiseTemp.Driver;

/// <summary>Display do water cooler Rise Mode: USB HID 0xAA88:0x8666, um relatório de saída de 64 bytes (ID 0).</summary>
internal sealed class CoolerDevice : IDisposable
{
    public const int VendorId = 0xAA88;
    public const int ProductId = 0x8666;

    private readonly HidDevice _device;
    private readonly HidStream _stream;

    /// <summary>O último pacote escrito (ou tentado) por Send.</summary>
    public byte[] LastPacket { get; private set; } = [];

    private CoolerDevice(HidDevice device, HidStream stream)
    {
        _device = device;
        _stream = stream;
    }

    /// <summary>Abre o display; null com o motivo (em português) quando ele não está conectado ou está em uso.</summary>
    public static CoolerDevice? TryOpen(out string err)
    {
        try
        {
            var device = DeviceList.Local.GetHidDevices(VendorId, ProductId).FirstOrDefault();
            if (device == null)
            {
                err = $"nenhum dispositivo USB {VendorId:X4}:{ProductId:X4} conectado.";
                return null;
            }
            // A device that is already open elsewhere makes TryOpen return false instead of
            // throwing, and that case is reported as "in use".
            if (!device.TryOpen(out HidStream stream))
            {
                err = "o dispositivo está em uso por outro programa (o software original da Rise Mode?).";
                return null;
            }
            err = "";
            return new CoolerDevice(device, stream);
        }
        catch (Exception ex)
        {
            err = "falha ao abrir o dispositivo: " + ex.Message;
            return null;
        }
    }

    /// <summary>Uma linha por HID visível: VID:PID e nome do produto.</summary>
    public static IEnumerable<string> ListAll() =>
        DeviceList.Local.GetHidDevices().Select(d => $"{d.VendorID:X4}:{d.ProductID:X4}  {ProductName(d)}");

    private static string ProductName(HidDevice d)
    {
        try { return d.GetProductName(); }
        catch { return "(sem nome)"; }
    }

    public string Describe() => $"{ProductName(_device)} ({_device.VendorID:X4}:{_device.ProductID:X4}) em {_device.DevicePath}";

    /// <summary>Pacote de 65 bytes: ID 0 e os valores da leitura na ordem de Reading, cada um limitado a 0..255.</summary>
    public static byte[] Packet(Reading r)
    {
        // Byte 0 is the report ID (0) and 64 payload bytes follow. Only bytes 1..6 carry values;
        // the rest stay zero.
        var p = new byte[65];
        int[] values = [r.CpuTemp, r.GpuTemp, r.CpuLoad, r.MemLoad, r.BoardTemp, r.GpuLoad];
        // Clamping before the cast stops wrapping: -5 becomes 0 and 300 becomes 255, instead of
        // 251 and 44.
        for (var i = 0; i < values.Length; i++) p[i + 1] = (byte)Math.Clamp(values[i], 0, 255);
        return p;
    }

    public bool Send(Reading r)
    {
        // Set before the write so callers can still show the packet when Send fails.
        LastPacket = Packet(r);
        try
        {
            _stream.Write(LastPacket);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Only the stream is disposed.
    /// </summary>
    public void Dispose() => _stream.Dispose();
}
