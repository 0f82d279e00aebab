namespace VpnAgent;

static class PortalAgent
{
    // Links, the folder's own included, are left for the scan in UninstallCleanup.Run, which stops.
    internal static void Cleanup(string privateDir)
    {
        var dir = new DirectoryInfo(privateDir);
        if (!dir.Exists || (dir.Attributes & FileAttributes.ReparsePoint) != 0) return;
        foreach (var file in dir.EnumerateFiles())
            if ((file.Attributes & FileAttributes.ReparsePoint) == 0) file.Delete();
    }
}
