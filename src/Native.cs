namespace VpnAgent;

static class Native
{
    // A link or junction at the path or any existing folder above it could redirect deletion.
    internal static void RejectReparsePath(string path)
    {
        for (var dir = new DirectoryInfo(Path.GetFullPath(path)); dir != null; dir = dir.Parent)
            if (dir.Exists && (dir.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Link in cleanup path: " + dir.FullName);
    }
}
