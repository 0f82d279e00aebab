/*
 * Runs the one command named by the single argument, returning 0 on success, 2 for bad usage and 1
 * when any exception escapes, its message going to stderr.
 */
namespace VpnAgent;

// The installer's custom actions start these commands; they read a nonzero exit as failure.
static class Program
{
    static int Main(string[] args)
    {
        try
        {
            switch (args)
            {
                case ["--uninstall"]: UninstallCleanup.Run(); break;
                case ["--close-ui"]: UninstallCleanup.CloseUserInterfaces(); break;
                case ["--hardware-ids"]: foreach (var id in HardwareFingerprint.Ids) Console.WriteLine(id); break;
                // Extra or empty arguments also fail the list patterns.
                default: Console.Error.WriteLine("usage: --uninstall | --close-ui | --hardware-ids"); return 2;
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
