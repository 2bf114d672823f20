/*
 * Collects a small hardware description once per process (machine name, CPU, RAM size, GPU and
 * motherboard) and serializes it as a JSON object. WMI queries run on a thread pool task, and
 * callers wait at most eight seconds for it.
 */
using System.IO.Compression;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Text.Json;
using System.Threading;

namespace BrimeVo.Services
{
    internal static class HardwareInventory
    {
        /// <summary>
        /// Lazy runs Read only on the first GetAsync, and every later call shares that same task.
        /// </summary>
        private static readonly System.Lazy<Task<string>> Snapshot = new(() => Task.Run(Read));
        internal static async Task<string> GetAsync()
        {
            try
            {
                // A timeout or a faulted task returns an empty string, but the shared task keeps
                // running, so a later call can still get the snapshot.
                return await Snapshot.Value.WaitAsync(TimeSpan.FromSeconds(8)).ConfigureAwait(false);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Runs a WQL query with a two-second timeout and returns an empty string on any failure.
        /// </summary>
        private static string? Query(string cls, string property)
        {
            try
            {
                using var search = new ManagementObjectSearcher("SELECT " + property + " FROM " + cls);
                search.Options.Timeout = TimeSpan.FromSeconds(2);
                using var results = search.Get();
                var values = new List<string>();
                foreach (ManagementObject item in results)
                {
                    using (item)
                    {
                        var text = Convert.ToString(item[property], System.Globalization.CultureInfo.InvariantCulture)?.Trim();
                        if (!string.IsNullOrEmpty(text))
                            values.Add(text);
                    }
                }

                // Several instances are joined, so a machine with two graphics adapters gives "A /
                // B", and identical values appear only once.
                return string.Join(" / ", values.Distinct());
            }
            catch
            {
                return "";
            }
        }

        private static string Read()
        {
            var data = new Dictionary<string, string>();
            void Add(string key, string? value)
            {
                // Each value has control characters removed, is cut to 240 characters and is
                // trimmed. Empty values are left out of the JSON.
                value = new string((value ?? "").Where(c => !char.IsControl(c)).Take(240).ToArray()).Trim();
                if (value.Length > 0) data[key] = value;
            }

            Add("computer_name", Environment.MachineName);
            Add("cpu", Query("Win32_Processor", "Name"));
            // Bytes are converted to GiB with at most one decimal, so 17179869184 gives "16 GB".
            // If several values were joined with " / ", parsing fails and RAM is omitted.
            if (ulong.TryParse(Query("Win32_ComputerSystem", "TotalPhysicalMemory"), out var bytes))
                Add("ram", (bytes / 1024d / 1024d / 1024d).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " GB");
            Add("gpu", Query("Win32_VideoController", "Name"));
            Add("motherboard", Query("Win32_BaseBoard", "Product"));
            return JsonSerializer.Serialize(data);
        }
    }
}
