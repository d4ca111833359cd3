/*
 * Runs Setup.exe in silent mode as a separate process and checks its effects on disk. It checks
 * the copied program, the uninstaller and the uninstall entry, which Mono stores as XML under the
 * temporary HOME. It also checks the exit code when the target folder cannot be made. Finally it
 * runs the installed uninstaller and waits for the folder to vanish.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

public class SetupTests
{
    static string Setup { get { return Path.Combine(Run.Bin, "Setup.exe"); } }

    // Mono keeps HKCU under $HOME/.mono/registry, a folder per key.
    static string Entry(string home)
    {
        return Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/xuanji");
    }

    static string Value(string home, string name)
    {
        // Single fails the test if the named value is missing or written twice in values.xml.
        return XDocument.Load(Path.Combine(Entry(home), "values.xml")).Root.Elements("value")
            .Single(v => (string)v.Attribute("name") == name).Value;
    }

    [Fact]
    public void SilentInstallPutsProgramUninstallerAndEntryInFolder()
    {
        // The folder name has Chinese characters and a space, so it is quoted after /D to stay one
        // argument.
        string home = Run.TempDir(), dir = Path.Combine(Run.TempDir(), "装 在这里"), output;
        Assert.Equal(0, Run.Mono(Setup, "/S /D \"" + dir + "\"", home, "", out output));
        Assert.Equal(File.ReadAllBytes(Path.Combine(Run.Bin, "Xuanji.exe")),
                     File.ReadAllBytes(Path.Combine(dir, "Xuanji.exe")));
        Assert.True(File.Exists(Path.Combine(dir, "Uninstall.exe")));
        Assert.Equal(dir, Value(home, "InstallLocation"));
        // The entry must hold the quoted uninstaller path followed by /uninstall.
        Assert.Equal("\"" + Path.Combine(dir, "Uninstall.exe") + "\" /uninstall", Value(home, "UninstallString"));
    }

    [Fact]
    public void SilentInstallIntoFolderThatCannotBeMadeExitsOne()
    {
        string tmp = Run.TempDir(), output;
        File.WriteAllText(Path.Combine(tmp, "file"), "");
        // Nothing can be created below an ordinary file, so this path makes folder creation fail.
        Assert.Equal(1, Run.Mono(Setup, "/S /D " + Path.Combine(tmp, "file/Xuanji"), tmp, "", out output));
    }

    [Fact]
    public void UninstallRemovesEntryProgramThenItselfAndFolder()
    {
        string home = Run.TempDir(), dir = Path.Combine(Run.TempDir(), "Xuanji"), output;
        Assert.Equal(0, Run.Mono(Setup, "/S /D " + dir, home, "", out output));
        Assert.True(Directory.Exists(Entry(home)));
        // The stub programs come first on PATH, so the uninstaller finds them before the system
        // ones.
        string path = Run.Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
        Assert.Equal(0, Run.Mono(Path.Combine(dir, "Uninstall.exe"), "/uninstall /s", home, "", out output, path));
        Assert.False(Directory.Exists(Entry(home)));
        Assert.False(File.Exists(Path.Combine(dir, "Xuanji.exe")));
        // The folder may only go after the uninstaller has exited, so this polls for up to 100 ×
        // 100 ms = 10 s.
        for (int i = 0; i < 100 && Directory.Exists(dir); i++) Thread.Sleep(100);
        Assert.False(Directory.Exists(dir));
    }
}
