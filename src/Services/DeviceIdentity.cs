using System.Security.Cryptography;
using System.Text;

namespace BrimeVo.Services;

/// <summary>
/// Hashes the device parts once per process. A read error is kept and thrown to every caller, so
/// no wrong identity is ever sent.
/// </summary>
public sealed class DeviceIdentity
{
    private readonly Lazy<string> _current;
    private readonly Lazy<string> _legacy;

    public DeviceIdentity(Func<string[]> readParts, Func<string> readLegacy)
    {
        _current = new(() => Hash(string.Join("|", readParts())));
        _legacy = new(() => Hash(readLegacy()));
    }

    public string Current => _current.Value;
    public string Legacy => _legacy.Value;

    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
