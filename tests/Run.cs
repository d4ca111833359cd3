/*
 * Lets tests run a built executable through the mono command and return its exit code. The process
 * gets a chosen HOME, a fixed UTF-8 locale and an optional PATH. The given input is piped to it,
 * and its output is captured.
 */
using System;
using System.Diagnostics;
using System.IO;

// Starts a built program under Mono as a user would, with HOME pointed at a temporary folder.
static class Run
{
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Four folders up from the build output, this folder is put in front of PATH by the uninstall
    /// test.
    /// </summary>
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs"));

    public static string TempDir()
    {
        // The GUID in "N" format is 32 hex digits, so every call gets a new, empty folder.
        string d = Path.Combine(Path.GetTempPath(), "xuanji-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static int Mono(string exe, string args, string home, string input, out string output, string path = null)
    {
        // Only the executable path is quoted here, so callers must quote any argument that holds
        // spaces.
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8
        };
        psi.EnvironmentVariables["HOME"] = home;
        psi.EnvironmentVariables["LANG"] = "C.UTF-8";
        if (path != null) psi.EnvironmentVariables["PATH"] = path;
        using (var p = Process.Start(psi)) {
            p.StandardInput.Write(input);
            // Closing input sends end of file, so a program reading to the end can finish.
            p.StandardInput.Close();
            // Output is read in full before waiting, so a full pipe cannot stall the child.
            output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}
