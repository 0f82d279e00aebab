/*
 * Stops running copies of the agent executable, then removes its managed network adapters and its
 * data folder. CloseUserInterfaces ends only copies in interactive sessions. Run requires the
 * fixed system SID and ends every other copy, including those in session 0. It then deletes the
 * managed adapters through tapctl and deletes the data root after checking its location and
 * scanning it for links. Any failure throws before the data folder is deleted.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace VpnAgent;

// Invoked by the installer custom action as LocalSystem. Only paths fixed into
// this installer are touched, and unexpected links stop the uninstall.
static class UninstallCleanup
{
    internal static void CloseUserInterfaces()
    {
        var expected = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "JALNOTIA-VPN.Agent.exe"));
        foreach (var p in Process.GetProcessesByName("JALNOTIA-VPN.Agent"))
        using (p)
        {
            // Skips itself and session 0, so only user-session copies close here; copies whose
            // module path differs from this install keep running.
            if (p.Id == Environment.ProcessId || p.SessionId == 0) continue;
            // A process that exits or denies module access throws and is skipped.
            try { if (string.Equals(p.MainModule?.FileName, expected, StringComparison.OrdinalIgnoreCase)) { p.Kill(entireProcessTree: true); p.WaitForExit(5000); } }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { continue; }
        }
    }

    internal static void Run()
    {
        // A null User also fails this SID comparison.
        using (var identity = WindowsIdentity.GetCurrent())
            if (identity.User?.Value != "S-1-5-18") throw new UnauthorizedAccessException(
                "Cleanup runs only through elevated Windows Installer servicing.");
        var expected = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "JALNOTIA-VPN.Agent.exe"));
        foreach (var p in Process.GetProcessesByName("JALNOTIA-VPN.Agent"))
        using (p)
        {
            if (p.Id == Environment.ProcessId) continue;
            try { if (string.Equals(p.MainModule?.FileName, expected, StringComparison.OrdinalIgnoreCase)) { p.Kill(entireProcessTree: true); p.WaitForExit(5000); } }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { continue; }
        }
        var tapctl = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "OpenVPN", "bin", "tapctl.exe");
        // Matches the two fixed names, or the prefix plus a space and exactly eight lowercase hex
        // digits.
        var managed = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => (adapter.Name is "JALNOTIA-VPN-4dc1e291773246388f76ae265a9385f4 Domain VPN"
                or "JALNOTIA-VPN-4dc1e291773246388f76ae265a9385f4 Domain VPN Compatible")
                || Regex.IsMatch(adapter.Name, "^JALNOTIA-VPN-4dc1e291773246388f76ae265a9385f4 [0-9a-f]{8}$"))
            .ToArray();
        foreach (var adapter in managed)
        {
            if (!Guid.TryParse(adapter.Id, out var adapterGuid)) throw new IOException(
                "Cannot identify the managed adapter for cleanup.");
            // Checked per adapter, so a missing tapctl matters only when a managed adapter exists.
            if (!File.Exists(tapctl)) throw new IOException(
                "Restore the OpenVPN engine before removing its managed adapters.");
            // The GUID is passed in braced form; a nonzero exit stops cleanup before any data is
            // deleted.
            if (Processes.Run(tapctl, ["delete", adapterGuid.ToString("B")], TimeSpan.FromSeconds(30)) != 0)
                throw new IOException("Managed adapter removal failed: " + adapter.Name);
        }
        var root = Path.GetFullPath(Wire.DataRoot);
        var managedRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "VPNAgents", "4dc1e291773246388f76ae265a9385f4");
        // Refuses any data root other than the fixed ProgramData folder, compared
        // case-insensitively.
        if (!root.Equals(Path.GetFullPath(managedRoot), StringComparison.OrdinalIgnoreCase))
            throw new IOException("Invalid cleanup target.");
        if (!Directory.Exists(root)) return;
        Native.RejectReparsePath(root);
        PortalAgent.Cleanup(Path.Combine(root, "Private"));
        // Scans the whole tree first, so a reparse point at any depth throws before anything is
        // deleted and the recursive delete never crosses a link.
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.TryPop(out var dir))
            foreach (var entry in Directory.EnumerateFileSystemEntries(dir))
            {
                var attrs = File.GetAttributes(entry);
                if ((attrs & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Unexpected link in managed data; cleanup stopped.");
                if ((attrs & FileAttributes.Directory) != 0) pending.Push(entry);
            }
        // Reached only after every entry passed the scan.
        Directory.Delete(root, true);
    }
}
