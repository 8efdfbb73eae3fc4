using RiseTemp.Driver;

namespace RiseTemp.Tests;

public class SensorTests
{
    [Fact]
    public void LeituraEscolheOsSensoresPreferidosEJuntaOsVentiladores()
    {
        var root = Directory.CreateTempSubdirectory("lhm-").FullName;
        void Put(string path, string text)
        {
            var full = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
        }
        Put("proc/meminfo", "MemTotal:       16000000 kB\nMemAvailable:    4000000 kB\n");
        // Busy time of 200 out of 1000 jiffies gives the 20% CPU load.
        Put("proc/stat", "cpu  100 0 100 800 0 0 0 0 0 0\n");
        Put("sys/class/hwmon/hwmon0/name", "k10temp\n");
        Put("sys/class/hwmon/hwmon0/temp1_input", "55000\n");
        Put("sys/class/hwmon/hwmon0/temp1_label", "Tctl\n");
        Put("sys/class/hwmon/hwmon0/temp3_input", "70000\n");
        Put("sys/class/hwmon/hwmon0/temp3_label", "Tccd1\n");
        Put("sys/class/hwmon/hwmon1/name", "nct6798\n");
        Put("sys/class/hwmon/hwmon1/temp1_input", "36000\n");
        Put("sys/class/hwmon/hwmon1/temp2_input", "130000\n");   // leitura absurda: descartada
        Put("sys/class/hwmon/hwmon1/fan1_input", "1200\n");
        Put("sys/class/hwmon/hwmon2/name", "amdgpu\n");
        Put("sys/class/hwmon/hwmon2/temp1_input", "48000\n");
        Put("sys/class/hwmon/hwmon2/temp1_label", "edge\n");
        Put("sys/class/hwmon/hwmon2/temp2_input", "61000\n");
        Put("sys/class/hwmon/hwmon2/temp2_label", "junction\n");
        Put("sys/class/hwmon/hwmon2/fan1_input", "900\n");
        Put("sys/class/hwmon/hwmon2/device/gpu_busy_percent", "30\n");

        // Sensors reads the fake /proc and /sys tree under this root. The variable is
        // process-wide, so it is cleared in finally.
        Environment.SetEnvironmentVariable("LHM_STUB_ROOT", root);
        try
        {
            using var s = new Sensors();
            s.Update();
            // 55 is Tctl rather than Tccd1, and 48 is edge rather than junction. 75 is 12000000 of
            // 16000000 kB in use, 36 is the board's temp1, and 30 is gpu_busy_percent.
            Assert.Equal(new Snapshot(55, 48, 20, 75, 36, 30), s.Read());
            Assert.Contains("cpuT=CPU/Core (Tctl/Tdie)", s.Sources);
            Assert.Contains("gpuT=amdgpu/GPU Core", s.Sources);
            Assert.Equal("amdgpu", s.GpuName);
            // Fans from every chip are joined in hwmon order, and the GPU fan gets a GPU prefix.
            Assert.Equal(new List<(string, int)> { ("Fan #1", 1200), ("GPU Fan #1", 900) }, s.Fans);

            var dump = new StringWriter();
            s.Dump(dump);
            Assert.Contains("[Cpu] CPU", dump.ToString());
            Assert.Contains("Core (Tctl/Tdie)", dump.ToString());
            Assert.Contains("[SuperIO] nct6798", dump.ToString());
            Assert.Contains("Temperature #1", dump.ToString());
            Assert.Contains("GPU Core", dump.ToString());
        }
        finally
        {
            Environment.SetEnvironmentVariable("LHM_STUB_ROOT", null);
            Directory.Delete(root, true);
        }
    }
}
