using System.Buffers.Binary;
using System.Text;

namespace VpnAgent;

static class HardwareIdentity
{
    // raw is RawSMBIOSData: four version bytes, a uint32 table length, the table. A structure that
    // runs past the table's end gives an empty list rather than partial data.
    internal static string[] FromSmbios(byte[] raw)
    {
        if (raw.Length < 8) return [];
        var end = 8L + BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(4));
        if (end > raw.Length) return [];
        var ids = new List<string>();
        for (var pos = 8; pos < end && raw[pos] != 127;)
        {
            int type = raw[pos], length = pos + 1 < end ? raw[pos + 1] : 0;
            // Strings follow the formatted area, each ending in NUL, the set in one more NUL.
            var stringsEnd = pos + length;
            if (length < 4 || stringsEnd > end) return [];
            while (stringsEnd + 1 < end && (raw[stringsEnd] != 0 || raw[stringsEnd + 1] != 0)) stringsEnd++;
            if (stringsEnd + 1 >= end) return [];
            var strings = Encoding.UTF8.GetString(raw, pos + length, stringsEnd - pos - length).Split('\0');
            if (type == 1 && length >= 24 && raw.AsSpan(pos + 8, 16) is var uuid
                && uuid.IndexOfAnyExcept((byte)0) >= 0 && uuid.IndexOfAnyExcept((byte)0xFF) >= 0)
                ids.Add(new Guid(uuid).ToString());
            if (type is 1 or 2 && length >= 8 && raw[pos + 7] is > 0 and var n && n <= strings.Length
                && strings[n - 1].Trim() is { Length: > 0 } serial)
                ids.Add(serial);
            pos = stringsEnd + 2;
        }
        return [.. ids];
    }
}
