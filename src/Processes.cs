using System.Diagnostics;

namespace VpnAgent;

static class Processes
{
    // No shell or window, and the arguments go as a list; at the timeout the tree is killed.
    internal static int Run(string fileName, string[] arguments, TimeSpan timeout)
    {
        using var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true })!;
        if (process.WaitForExit(timeout)) return process.ExitCode;
        process.Kill(entireProcessTree: true);
        return -1;
    }
}
