namespace VpnAgent;

static class PortalAgent
{
    // Deletes the portal agent's files. Links, the folder's own included, are neither followed nor
    // deleted, so the scan in UninstallCleanup.Run still finds them and stops the uninstall.
    internal static void Cleanup(string privateDir)
    {
        var dir = new DirectoryInfo(privateDir);
        if (!dir.Exists || (dir.Attributes & FileAttributes.ReparsePoint) != 0) return;
        foreach (var file in dir.EnumerateFiles())
            if ((file.Attributes & FileAttributes.ReparsePoint) == 0) file.Delete();
    }
}
