using Microsoft.Win32;

namespace RiseTemp;

/// <summary>Início automático do app de bandeja com o Windows (HKCU\...\Run).</summary>
internal static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static void Set(bool on)
    {
        // CreateSubKey opens the Run key and creates it if it is missing, so Set also works on a
        // profile that has none.
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (on) key.SetValue(AppInfo.RunValue, $"\"{AppInfo.InstalledExe}\" --tray");
        else key.DeleteValue(AppInfo.RunValue, throwOnMissingValue: false);
    }
}
