/*
 * Tests the agent's helpers on Linux; each fact builds its own fixtures (temp folders, renamed
 * copies of sleep, hand-made SMBIOS bytes) and calls one helper directly. The Table builder feeds
 * both the firmware-table test and the FromSmbios test, which wraps it with Raw.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Xunit;

namespace VpnAgent.Tests;

public class JobTests
{
    // Environment.SetEnvironmentVariable does not reach the native environment on Linux.
    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);

    static string TempDir() => Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// exec -a gives the process the given name so GetProcessesByName finds it; setsid starts it in
    /// its own session.
    /// </summary>
    static Process Start(string name, string path) => Process.Start("setsid", ["bash", "-c", $"exec -a {name} '{path}' 60"]);

    /// <summary>
    /// The length byte counts the 4-byte header plus the formatted bytes; a null text leaves a
    /// string set of just two NULs.
    /// </summary>
    static byte[] Structure(byte type, byte[] formatted, string? text) =>
        [type, (byte)(4 + formatted.Length), 0, 0, .. formatted, .. System.Text.Encoding.UTF8.GetBytes(text + "\0\0")];

    // A system and a baseboard structure and the end marker; a null serial has number 0.
    static byte[] Table(byte[] uuid, string? system, string? board) =>
        [.. Structure(1, [0, 0, 0, (byte)(system == null ? 0 : 1), .. uuid, 6], system),
         .. Structure(2, [0, 0, 0, (byte)(board == null ? 0 : 1)], board), .. Structure(127, [], null)];

    static byte[] Raw(byte[] table) => [0, 3, 4, 0, .. BitConverter.GetBytes(table.Length), .. table];

    [Fact]
    public void CloseUserInterfacesClosesOnlyThisInstallsProcess()
    {
        var name = typeof(UninstallCleanup).Assembly.GetName().Name!;
        var inside = Path.Combine(AppContext.BaseDirectory, name + ".exe");
        var outside = Path.Combine(TempDir(), name + ".exe");
        File.Copy("/bin/sleep", inside, true);
        File.Copy("/bin/sleep", outside);
        using Process closed = Start(name, inside), kept = Start(name, outside);
        try
        {
            // Waits until both copies show under the shared name, so the close does not race their
            // start.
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
    public void HardwareIdsComeFromTheFirmwareTable()
    {
        var dir = TempDir();
        // Bytes 1 and 2 keep the UUID from being all zero or all 0xFF, which FromSmbios leaves out
        // as unset.
        byte[] uuid = [1, .. new byte[14], 2];
        File.WriteAllBytes(Path.Combine(dir, "DMI"), Table(uuid, "SYS-1", "BOARD-1"));
        setenv("SMBIOS_TABLES", dir, 1);
        Assert.Equal([new Guid(uuid).ToString(), "SYS-1", "BOARD-1"], HardwareFingerprint.Ids);
    }

    [Fact]
    public void ProcessesRunPassesArgumentsAndKillsAtTimeout()
    {
        // With sh as $0, $# counts "a b" and "c", so 2 shows the space did not split an argument.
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
        string dir = TempDir(), outside = TempDir(), keep = Path.Combine(outside, "keep");
        File.WriteAllText(keep, "");
        File.WriteAllText(Path.Combine(dir, "state"), "");
        File.CreateSymbolicLink(Path.Combine(dir, "link"), keep);
        Directory.CreateSymbolicLink(Path.Combine(dir, "Private"), outside);
        PortalAgent.Cleanup(Path.Combine(dir, "Private"));
        // The first call returns at once because Private is a link; the second deletes only state.
        PortalAgent.Cleanup(dir);
        Assert.Equal(["link", "Private"], Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).Order());
        Assert.True(File.Exists(keep));
    }

    [Fact]
    public void FromSmbiosLeavesOutUnsetValuesAndTruncatedTables()
    {
        Assert.Empty(HardwareIdentity.FromSmbios(Raw(Table(new byte[16], null, " "))));
        Assert.Empty(HardwareIdentity.FromSmbios(Raw(Table([.. Enumerable.Repeat((byte)0xFF, 16)], null, null))));
        // The system structure takes 27 bytes and the board 11, so 36 cuts the board's strings and
        // the valid system values are dropped too.
        Assert.Empty(HardwareIdentity.FromSmbios(Raw(Table([1, .. new byte[15]], "S", "B")[..36])));
    }
}
