/*
 * Reads the raw SMBIOS firmware table once, on first access to Ids, and passes its bytes to
 * HardwareIdentity.FromSmbios; a failure yields an empty array, which is cached too.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace VpnAgent;

internal static class HardwareFingerprint
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(
        uint provider, uint table, byte[]? buffer, uint size);

    public static string[] Ids => identifiers.Value;

    private static readonly Lazy<string[]> identifiers = new(() =>
    {
        // 'RSMB'
        const uint RawSmbiosFirmwareTable = 0x52534D42;

        // A null buffer with zero size returns only the size needed.
        var size = GetSystemFirmwareTable(RawSmbiosFirmwareTable, 0, null, 0);
        // Zero means failure; tables over 1 MiB are refused before allocating.
        if (size == 0 || size > 1024 * 1024) return [];
        var buffer = new byte[size];
        // Any byte count other than size counts as failure.
        if (GetSystemFirmwareTable(RawSmbiosFirmwareTable, 0, buffer, size) != size) return [];
        return HardwareIdentity.FromSmbios(buffer);
    });
}
