using System.Diagnostics;
using Xunit;

namespace VpnAgent.Tests;

public class JobTests
{
    static string TempDir() => Directory.CreateTempSubdirectory().FullName;

    static Process Start(string name, string path) => Process.Start("setsid", ["bash", "-c", $"exec -a {name} '{path}' 60"]);

    // An SMBIOS structure: type, formatted length, handle, formatted area, then its strings.
    static byte[] Structure(byte type, byte[] formatted, string? text) =>
        [type, (byte)(4 + formatted.Length), 0, 0, .. formatted, .. System.Text.Encoding.UTF8.GetBytes(text + "\0\0")];

    // A system (type 1) and a baseboard (type 2) structure and the end marker; a null serial has number 0.
    static byte[] Table(byte[] uuid, string? systemSerial, string? boardSerial) =>
        [.. Structure(1, [0, 0, 0, (byte)(systemSerial == null ? 0 : 1), .. uuid, 6], systemSerial),
         .. Structure(2, [0, 0, 0, (byte)(boardSerial == null ? 0 : 1)], boardSerial), .. Structure(127, [], null)];

    static byte[] Raw(byte[] table) => [0, 3, 4, 0, .. BitConverter.GetBytes(table.Length), .. table];

    [Fact]
    public void CloseUserInterfacesClosesOnlyThisInstallsProcess()
    {
        var name = typeof(UninstallCleanup).Assembly.GetName().Name!;
        var inside = Path.Combine(AppContext.BaseDirectory, name + ".exe");
        var outside = Path.Combine(TempDir(), name + ".exe");
        File.Copy("/bin/sleep", inside, true);
        File.Copy("/bin/sleep", outside);
        using var closed = Start(name, inside);
        using var kept = Start(name, outside);
        try
        {
            Assert.True(SpinWait.SpinUntil(() => Process.GetProcessesByName(name).Count(p => p.Id == closed.Id || p.Id == kept.Id) == 2, 5000));
            UninstallCleanup.CloseUserInterfaces();
            Assert.True(closed.WaitForExit(5000));
            Assert.False(kept.HasExited);
        }
        finally { closed.Kill(); kept.Kill(); }
    }

    [Fact]
    public void UninstallRefusesWhenNotLocalSystem() => Assert.ThrowsAny<SystemException>(UninstallCleanup.Run);

    [Fact]
    public void ProcessesRunPassesArgumentsAndKillsAtTimeout()
    {
        Assert.Equal(2, Processes.Run("sh", ["-c", "exit $#", "sh", "a b", "c"], TimeSpan.FromSeconds(10)));
        Assert.Equal(-1, Processes.Run("sleep", ["10"], TimeSpan.FromMilliseconds(200)));
    }

    [Fact]
    public void RejectReparsePathStopsUnderLinkedFolder()
    {
        var dir = TempDir();
        Directory.CreateDirectory(Path.Combine(dir, "real", "sub"));
        Directory.CreateSymbolicLink(Path.Combine(dir, "link"), Path.Combine(dir, "real"));
        Native.RejectReparsePath(Path.Combine(dir, "real", "sub"));
        Assert.Throws<IOException>(() => Native.RejectReparsePath(Path.Combine(dir, "link", "sub")));
    }

    [Fact]
    public void PortalCleanupDeletesFilesButNoLinks()
    {
        var dir = TempDir();
        var outside = TempDir();
        File.WriteAllText(Path.Combine(outside, "keep"), "");
        File.WriteAllText(Path.Combine(dir, "state"), "");
        File.CreateSymbolicLink(Path.Combine(dir, "link"), Path.Combine(outside, "keep"));
        Directory.CreateSymbolicLink(Path.Combine(dir, "Private"), outside);
        PortalAgent.Cleanup(Path.Combine(dir, "missing"));
        PortalAgent.Cleanup(Path.Combine(dir, "Private"));
        PortalAgent.Cleanup(dir);
        Assert.Equal(["link", "Private"], Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).Order());
        Assert.True(File.Exists(Path.Combine(outside, "keep")));
    }

    [Fact]
    public void FromSmbiosLeavesOutUnsetValuesAndTruncatedTables()
    {
        Assert.Empty(HardwareIdentity.FromSmbios(Raw(Table(new byte[16], null, " "))));
        Assert.Empty(HardwareIdentity.FromSmbios(Raw(Table(Enumerable.Repeat((byte)0xFF, 16).ToArray(), null, null))));
        var table = Table(Enumerable.Range(1, 16).Select(i => (byte)i).ToArray(), "SYS-1", "BOARD-1");
        Assert.Equal(3, HardwareIdentity.FromSmbios(Raw(table)).Length);
        Assert.Empty(HardwareIdentity.FromSmbios(Raw(table[..^8])));
    }
}
