using System.Diagnostics;

namespace VpnAgent;

static class Processes
{
    // Runs without a shell or window; arguments go over as a list so nothing is quoted by hand.
    // A process still running at the timeout is killed with its tree, and -1 comes back.
    internal static int Run(string fileName, string[] arguments, TimeSpan timeout)
    {
        var info = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true };
        using var process = Process.Start(info)!;
        if (process.WaitForExit(timeout)) return process.ExitCode;
        process.Kill(entireProcessTree: true);
        return -1;
    }
}
