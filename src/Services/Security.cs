/*
 * Supplies device identifiers for login. It collects the registry MachineGuid and four WMI
 * hardware properties, with the machine name as a separate source, and passes them as delegates to
 * DeviceIdentity, whose Current and Legacy values back GetHwid and GetLegacyHwid. A read that
 * throws is rethrown as one InvalidOperationException with the cause attached, while a missing key
 * or value yields an empty string.
 */
using Microsoft.Win32;
using System.Management;

namespace BrimeVo.Services;

public static class Security
{
    private static readonly DeviceIdentity Identity = new(
        static () => [ReadMachineGuid(), Query("Win32_ComputerSystemProduct", "UUID"), Query("Win32_BaseBoard", "SerialNumber"), Query("Win32_BIOS", "SerialNumber"), Query("Win32_Processor", "ProcessorId")],
        static () => Environment.MachineName);

    public static string GetHwid() => Identity.Current;
    public static string GetLegacyHwid() => Identity.Legacy;
    private static string ReadMachineGuid()
    {
        try
        {
            // The 64-bit view makes a 32-bit process read the same key rather than the redirected
            // one.
            using var view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = view.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return Convert.ToString(key?.GetValue("MachineGuid")) ?? "";
        }
        catch (Exception ex) { throw ReadError(ex); }
    }

    private static string Query(string cls, string prop)
    {
        try
        {
            using var q = new ManagementObjectSearcher("SELECT " + prop + " FROM " + cls);
            q.Options.Timeout = TimeSpan.FromSeconds(10);
            using var result = q.Get();
            // Only the first result counts, and it is disposed on return.
            foreach (ManagementObject mo in result) using (mo) return Convert.ToString(mo[prop]) ?? "";
            return "";
        }
        catch (Exception ex) { throw ReadError(ex); }
    }
    private static InvalidOperationException ReadError(Exception ex) => new("Cihaz bilgileri okunamadı. Yanlış cihaz kimliği gönderilmemesi için giriş durduruldu. Launcher'ı yeniden açın.", ex);
}
