namespace VpnAgent;

static class Wire
{
    // The agent's data folder; UninstallCleanup.Run deletes no other.
    internal static string DataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "VPNAgents", "4dc1e291773246388f76ae265a9385f4");
}
