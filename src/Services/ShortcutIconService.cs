/*
 * On a background STA thread, writes the embedded icon resource next to the executable, rewriting
 * it only when its bytes differ. Then, through the WScript.Shell COM object, it opens the
 * launcher's Start menu shortcuts for the current user and for all users and points those whose
 * target is this executable at that icon. The shell is notified once if any shortcut changed.
 * Failures are logged as trace warnings and never thrown, and COM objects are released in finally
 * blocks.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace BrimeVo.Services;

internal static class ShortcutIconService
{
    internal static void RefreshInBackground()
    {
        var thread = new Thread(Refresh) { IsBackground = true, Name = "MIVALIO shortcut icons" };
        // The shell COM object needs an STA thread, and the state must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    private static void Refresh()
    {
        dynamic? shell = null;
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exe)) return;
            var icon = Path.Combine(Path.GetDirectoryName(exe)!, "MIVALIO_Start_3_0_17.ico");
            using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("MIVALIO.StartIcon");
            if (resource is null) return;
            using var buffer = new MemoryStream();
            resource.CopyTo(buffer);
            var expected = buffer.ToArray();

            // The byte comparison avoids rewriting an identical icon on every run.
            if (!File.Exists(icon) || !File.ReadAllBytes(icon).SequenceEqual(expected))
                File.WriteAllBytes(icon, expected);

            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type is null) return;
            shell = Activator.CreateInstance(type);
            if (shell is null) return;
            var changed = false;
            // Both the per-user and the common Programs folders are searched for the shortcut at
            // top level and inside a same-named subfolder, up to four links in all.
            foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Programs), Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms) })
            {
                if (string.IsNullOrWhiteSpace(root)) continue;
                foreach (var relative in new[] { "MIVALIO Launcher PRO.lnk", Path.Combine("MIVALIO Launcher PRO", "MIVALIO Launcher PRO.lnk") })
                {
                    var link = Path.Combine(root, relative);
                    if (!File.Exists(link)) continue;
                    dynamic? shortcut = null;
                    try
                    {
                        shortcut = shell.CreateShortcut(link);
                        // Shortcuts aimed elsewhere are skipped; continue still runs the finally
                        // block that releases the object.
                        if (!string.Equals(Path.GetFullPath((string)shortcut.TargetPath), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase)) continue;
                        // ",0" selects the first icon in the file.
                        var desired = icon + ",0";
                        if (string.Equals((string)shortcut.IconLocation, desired, StringComparison.OrdinalIgnoreCase)) continue;
                        shortcut.IconLocation = desired;
                        shortcut.Save();
                        changed = true;
                    }
                    catch (Exception ex) { System.Diagnostics.Trace.TraceWarning("Launcher shortcut icon refresh failed: " + ex.Message); }
                    finally { if (shortcut is not null && Marshal.IsComObject(shortcut)) Marshal.FinalReleaseComObject(shortcut); }
                }
            }
            // A single notification after the loop covers every changed shortcut.
            if (changed) SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
        }
        catch (Exception ex) { System.Diagnostics.Trace.TraceWarning("Launcher icon extraction failed: " + ex.Message); }
        finally { if (shell is not null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell); }
    }

    [DllImport("shell32.dll")] private static extern void SHChangeNotify(uint eventId, uint flags, IntPtr item1, IntPtr item2);
}
