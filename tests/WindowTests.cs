/*
 * Drives the installer window in process through its private controls, which it reaches by
 * reflection. Each test body runs on its own STA thread, and a timer answers every dialog that a
 * click opens. One test browses, installs and checks that the installed program was started, which
 * it spots by scanning /proc. The other checks a blank path, a failed install and Cancel, and that
 * the failed install leaves nothing on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using XuanjiSetup;
using Xunit;

// Drives SetupForm in-process under Xvfb (DISPLAY must be set).
public class WindowTests
{
    static T Field<T>(Form form, string name)
    {
        // If a control field is renamed, GetField returns null and this cast throws.
        return (T)typeof(SetupForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    static void OnUiThread(Action body)
    {
        Exception error = null;
        var t = new Thread(() => { try { body(); } catch (Exception ex) { error = ex; } });
        // Windows Forms dialogs need a single-threaded apartment.
        t.SetApartmentState(ApartmentState.STA);
        t.Start(); t.Join();
        // An exception thrown on the worker, an assertion failure among them, is rethrown here as
        // the inner exception, so it fails the test on the calling thread.
        if (error != null) throw new Exception("on the UI thread", error);
    }

    // Clicks the button; each dialog it opens is answered with its accept button, and the text of
    // every string field of the dialog (a message box keeps its message there) is returned.
    static List<string> Click(Form form, Button button)
    {
        var seen = new List<string>();
        var timer = new System.Windows.Forms.Timer { Interval = 300 };
        timer.Tick += delegate {
            // Any other visible form counts as the dialog; a tick with none does nothing.
            var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Visible);
            if (dlg == null) return;
            seen.Add(string.Join("\n", dlg.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(dlg))));
            if (dlg.AcceptButton != null) dlg.AcceptButton.PerformClick(); else dlg.Close();
        };
        // PerformClick runs the handler synchronously. A modal dialog it opens runs its own
        // message loop, in which this timer keeps ticking.
        timer.Start();
        button.PerformClick();
        timer.Stop(); timer.Dispose();
        return seen;
    }

    [DllImport("libc")] static extern int pipe(int[] fds);
    [DllImport("libc")] static extern int dup(int fd);
    [DllImport("libc")] static extern int dup2(int fd, int to);

    [Fact]
    public void BrowseThenInstallRunsXuanjiAndCloses()
    {
        // The started Xuanji.exe inherits standard input: an open pipe keeps it reading, and so running, until it is seen.
        int[] fds = new int[2]; pipe(fds);
        // The real descriptor 0 is saved so it can be restored after the window has closed.
        int stdin = dup(0); dup2(fds[0], 0);
        string picked = Run.TempDir(), dir = Path.Combine(picked, "Xuanji"), exe = Path.Combine(dir, "Xuanji.exe");
        int pid = 0;
        var until = DateTime.Now.AddSeconds(30);
        // The watcher polls every 5 ms for up to 30 s, and pid stays 0 if the program never
        // appears.
        var watch = new Thread(() => { while (pid == 0 && DateTime.Now < until) { pid = Running(exe); Thread.Sleep(5); } });
        watch.Start();
        OnUiThread(() => {
            var form = new SetupForm(); form.Show();
            Field<TextBox>(form, "txtPath").Text = picked;
            Click(form, Field<Button>(form, "btnBrowse"));
            // With its dialog accepted, Browse is expected to append Xuanji to the typed folder.
            Assert.Equal(dir, Field<TextBox>(form, "txtPath").Text);
            var messages = Click(form, Field<Button>(form, "btnInstall"));
            Assert.Equal("安装完成。", Field<Label>(form, "lblStatus").Text);
            // The timer joins a dialog's string fields with newlines, so the message and the path
            // appear on separate lines.
            Assert.Contains(messages, m => m.Contains("璇玑已安装到：\n" + dir));
            Assert.True(form.IsDisposed);
        });
        // The watcher is joined so pid is final before standard input is restored.
        watch.Join();
        dup2(stdin, 0);
        Assert.True(File.Exists(Path.Combine(dir, "Uninstall.exe")));
        // 安装完成后立即运行 is ticked by default: the installed Xuanji.exe was started.
        Assert.NotEqual(0, pid);
        // The kill error is ignored in case the program has already exited.
        try { System.Diagnostics.Process.GetProcessById(pid).Kill(); } catch (Exception) { }
    }

    // The first process whose command line names exe, else 0.
    static int Running(string exe)
    {
        foreach (var p in Directory.GetDirectories("/proc")) {
            // The catch skips unreadable entries, processes that exit during the scan, and folders
            // such as self whose names are not numbers.
            try { if (File.ReadAllText(Path.Combine(p, "cmdline")).Contains(exe)) return int.Parse(Path.GetFileName(p)); }
            catch (Exception) { }
        }
        return 0;
    }

    [Fact]
    public void EmptyPathAndFailedInstallKeepWindowAndCancelCloses()
    {
        string tmp = Run.TempDir();
        File.WriteAllText(Path.Combine(tmp, "file"), "");
        OnUiThread(() => {
            var form = new SetupForm(); form.Show();
            var path = Field<TextBox>(form, "txtPath");
            var status = Field<Label>(form, "lblStatus");
            var install = Field<Button>(form, "btnInstall");

            // A path of only whitespace must set a status and open no dialog.
            path.Text = "   ";
            Assert.Empty(Click(form, install));
            Assert.Equal("请填写安装位置。", status.Text);

            path.Text = Path.Combine(tmp, "file", "Xuanji");
            var messages = Click(form, install);
            Assert.StartsWith("安装失败：", status.Text);
            Assert.Contains(messages, m => m.Contains("安装失败：\n"));
            // After a failure both buttons must be usable again.
            Assert.True(install.Enabled && Field<Button>(form, "btnBrowse").Enabled);

            Click(form, Field<Button>(form, "btnCancel"));
            Assert.True(form.IsDisposed);
        });
        // The failed install must create nothing beside the blocking file.
        Assert.Equal(new[] { Path.Combine(tmp, "file") }, Directory.GetFileSystemEntries(tmp));
    }
}
