/*
 * Installs, silently installs or uninstalls one per-user app, all from a single executable. Main
 * picks the path from the arguments: /uninstall or /u goes to Uninstaller, /S or /D goes to
 * Installer.RunSilent, and anything else opens SetupForm. Installer writes the embedded payload as
 * Xuanji.exe, copies the running setup beside it as Uninstall.exe, adds optional shortcuts through
 * Shortcut, and registers an uninstall entry under HKCU. Uninstall.exe is the same binary, so the
 * uninstall path uses the same Paths to find the registry key and shortcuts, deletes the app, and
 * leaves its own deletion to a delayed cmd process.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace XuanjiSetup {
    /// 璇玑 X 评级申报的一键安装 / 卸载程序。
    /// - 常规：双击。内置 payload + 卸载器，弹窗式 UI。
    /// - 静默：Setup.exe /S [/D 路径]   （自动化 / 测试）
    /// - 卸载：安装目录下的 Uninstall.exe 带 /uninstall 运行，可加 /s 静默。
    static class Program {
        [STAThread]
        static void Main(string[] args) {
            // Only the first argument selects uninstall or /S, compared case-insensitively; with
            // no arguments it is empty, so the dialog runs.
            string firstArg = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            if (firstArg == "/uninstall" || firstArg == "/u") { Uninstaller.Run(args); return; }

            string silentDir = null;
            // The loop stops one short of the end so /d always has a following value; a trailing
            // /d is ignored, and if /d appears twice the last one wins.
            for (int i = 0; i < args.Length - 1; i++) {
                if (args[i].ToLowerInvariant() == "/d") { silentDir = args[i + 1]; }
            }
            // A /D path alone also forces a silent install, so "Setup.exe /D C:\X" installs
            // quietly into C:\X; "/S" without /D leaves silentDir null and RunSilent falls back to
            // DefaultDir.
            if (firstArg == "/s" || silentDir != null) {
                Installer.RunSilent(silentDir); return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm());
        }
    }

    static class Paths {
        public const string AppName   = "璇玑 XUANJI";
        public const string FolderName = "Xuanji";
        public const string ExeName    = "Xuanji.exe";
        public const string UninstName = "Uninstall.exe";
        public const string RegKey     = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Xuanji";

        /// <summary>
        /// Per-user location under LocalApplicationData\Programs\Xuanji, so the install and its
        /// HKCU registration need no machine-wide rights.
        /// </summary>
        public static string DefaultDir {
            get {
                return System.IO.Path.Combine(
                    System.IO.Path.Combine(
                        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                        "Programs"), FolderName);
            }
        }
        public static string DesktopLnk {
            get { return System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory), "璇玑.lnk"); }
        }
        public static string StartLnk {
            get { return System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.Programs), "璇玑.lnk"); }
        }
    }

    static class Installer {
        /// 返回：成功时为安装后的程序路径；失败时为 null，原因写入 err。
        public static string Install(string dir, bool desktop, bool startMenu, out string err) {
            err = null;
            try {
                System.IO.Directory.CreateDirectory(dir);
                string exe = System.IO.Path.Combine(dir, Paths.ExeName);
                string unin = System.IO.Path.Combine(dir, Paths.UninstName);

                // FileMode.Create overwrites an existing Xuanji.exe on reinstall; if that exe is
                // running the write throws, which is why the dialog's failure text asks the user
                // to close it.
                Extract("XuanjiPayload", exe);
                // The running setup becomes the uninstaller; launched with /uninstall, Main sends
                // it to Uninstaller.Run instead of installing again.
                System.IO.File.Copy(Application.ExecutablePath, unin, true);

                if (desktop)   Shortcut.Make(Paths.DesktopLnk, exe, dir, Paths.AppName);
                if (startMenu) Shortcut.Make(Paths.StartLnk,   exe, dir, Paths.AppName);

                try { WriteRegistry(dir, exe); } catch (Exception) { /* 注册表写入失败不影响安装 */ }
                return exe;
            } catch (Exception ex) { err = ex.Message; return null; }
        }

        /// <summary>
        /// Silent installs always add a Start menu shortcut and never a desktop one. The error text
        /// is dropped, and the process exits with 0 on success and 1 on failure.
        /// </summary>
        public static void RunSilent(string dir) {
            if (dir == null) dir = Paths.DefaultDir;
            string err;
            var r = Install(dir, false, true, out err);
            Environment.Exit(r != null ? 0 : 1);
        }

        /// <summary>
        /// Copies the named manifest resource to dest in 16 KB chunks. A missing resource throws,
        /// and Install turns that into its err message.
        /// </summary>
        public static void Extract(string res, string dest) {
            using (var rs = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(res)) {
                if (rs == null) throw new Exception("内置程序体缺失");
                using (var fs = new System.IO.FileStream(dest, System.IO.FileMode.Create,
                                                        System.IO.FileAccess.Write)) {
                    var buf = new byte[16 * 1024]; int n;
                    while ((n = rs.Read(buf, 0, buf.Length)) > 0) fs.Write(buf, 0, n);
                }
            }
        }

        static void WriteRegistry(string dir, string exe) {
            // CreateSubKey opens the key if it already exists, so a reinstall overwrites the same
            // values instead of adding a second entry.
            using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Paths.RegKey)) {
                k.SetValue("DisplayName", Paths.AppName);
                k.SetValue("DisplayVersion", "1.7");
                k.SetValue("Publisher", "璇玑");
                k.SetValue("DisplayIcon", exe);
                k.SetValue("InstallLocation", dir);
                // The path is quoted so an install directory containing spaces still runs
                // Uninstall.exe with /uninstall.
                k.SetValue("UninstallString", "\"" + System.IO.Path.Combine(dir, Paths.UninstName) + "\" /uninstall");
                // DWORD 1 for NoModify and NoRepair leaves only the remove action in the uninstall
                // entry.
                k.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
            }
        }
    }

    /// 用 WScript.Shell COM 建 .lnk。
    static class Shortcut {
        /// <summary>
        /// Late-bound COM through the WScript.Shell ProgID avoids a compile-time interop reference.
        /// If the ProgID is not registered it returns quietly, and any COM error is swallowed.
        /// </summary>
        public static void Make(string lnk, string target, string workdir, string desc) {
            try {
                var t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return;
                object sh = Activator.CreateInstance(t);
                var cs = t.InvokeMember("CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
                var ct = cs.GetType();
                ct.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, cs, new object[] { target });
                ct.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, cs, new object[] { workdir });
                ct.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, cs, new object[] { desc });
                // ",0" selects the first icon resource inside the target executable.
                ct.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, cs, new object[] { target + ",0" });
                // CreateShortcut only builds the object in memory; nothing is written to disk
                // until Save runs.
                ct.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, cs, null);
            } catch (Exception) { /* 快捷方式是附带品，失败不影响安装 */ }
        }

        public static void Remove(string lnk) {
            try { if (System.IO.File.Exists(lnk)) System.IO.File.Delete(lnk); } catch (Exception) { }
        }
    }

    static class Uninstaller {
        /// 参数：/s 静默。
        public static void Run(string[] args) {
            bool silent = false;
            // Unlike Main's /S check, /s counts at any position, so "Uninstall.exe /uninstall /s"
            // is silent.
            for (int i = 0; i < args.Length; i++)
                if (args[i].ToLowerInvariant() == "/s") silent = true;

            // The install directory is taken from where Uninstall.exe itself sits, not from the
            // registry, so it works even if the registry entry is missing.
            string dir = System.IO.Path.GetDirectoryName(Application.ExecutablePath);

            if (!silent) {
                var r = MessageBox.Show(
                    "确定要卸载「璇玑 XUANJI」吗？\n\n安装位置：" + dir +
                    "\n\n你的密文与盘位不会被删除（它们不在这个目录里）。",
                    "卸载 璇玑 XUANJI", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (r != DialogResult.Yes) return;
            }

            // Passing false means a missing key is not an error; the catch also covers other
            // registry failures so removal continues.
            try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(Paths.RegKey, false); }
            catch (Exception) { }
            Shortcut.Remove(Paths.DesktopLnk);
            Shortcut.Remove(Paths.StartLnk);

            // 删不掉自己（Windows 不让），只删留下来的应用文件。
            string exe = System.IO.Path.Combine(dir, Paths.ExeName);
            try { if (System.IO.File.Exists(exe)) System.IO.File.Delete(exe); } catch (Exception) { }

            if (!silent) MessageBox.Show("卸载完成。", Paths.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);

            // 自己删自己：交给 cmd 稍等片刻，待本进程退出后删掉卸载器并移除目录。
            string me = Application.ExecutablePath;
            try {
                // ping sends three echoes about a second apart, which gives this process roughly
                // two seconds to exit before del runs. The & separators run each step whatever the
                // previous one returned. rmdir without /s removes the directory only if it is
                // empty by then.
                string cargs = "/c ping -n 3 127.0.0.1 > nul & del /f /q \"" + me + "\" & rmdir \"" + dir + "\"";
                System.Diagnostics.Process.Start("cmd.exe", cargs);
            } catch (Exception) { }
            Application.Exit();
        }
    }

    class SetupForm : Form {
        /// <summary>
        /// Dark theme palette shared by the constructor and MkCheck/MkButton.
        /// </summary>
        static readonly Color BG = Color.FromArgb(10, 13, 20);
        static readonly Color FIELD = Color.FromArgb(18, 22, 32);
        static readonly Color TXT = Color.FromArgb(228, 219, 196);
        static readonly Color DIM = Color.FromArgb(140, 137, 128);
        static readonly Color GOLD = Color.FromArgb(201, 162, 39);

        TextBox txtPath;
        CheckBox chkDesktop, chkStart, chkRun;
        Button btnInstall, btnCancel, btnBrowse;
        Label lblStatus;
        Panel barFill;

        public SetupForm() {
            Text = "璇玑 XUANJI 安装程序";
            BackColor = BG; ForeColor = TXT;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(560, 392);
            Font = new Font("Microsoft YaHei", 9F);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }

            var lblTitle = new Label {
                Text = "璇 玑", Font = new Font("KaiTi", 26F, FontStyle.Bold),
                ForeColor = GOLD, AutoSize = true, Location = new Point(30, 16)
            };
            Controls.Add(lblTitle);
            var lblSub = new Label {
                Text = "XUANJI  ·  干支星盘密码机  ·  安装程序",
                ForeColor = DIM, AutoSize = true, Location = new Point(32, 62)
            };
            Controls.Add(lblSub);

            var lblTo = new Label { Text = "安装到", ForeColor = DIM, AutoSize = true,
                                    Location = new Point(30, 108) };
            Controls.Add(lblTo);
            txtPath = new TextBox {
                Text = Paths.DefaultDir, BackColor = FIELD, ForeColor = TXT,
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(84, 105), Width = 356
            };
            Controls.Add(txtPath);
            // Browse appends the folder name to the chosen parent: picking D:\Apps gives
            // D:\Apps\Xuanji.
            btnBrowse = MkButton("浏览…", 448, 104, 84);
            btnBrowse.Click += delegate {
                using (var dlg = new FolderBrowserDialog()) {
                    dlg.Description = "选择安装位置";
                    if (System.IO.Directory.Exists(txtPath.Text)) dlg.SelectedPath = txtPath.Text;
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                        txtPath.Text = System.IO.Path.Combine(dlg.SelectedPath, Paths.FolderName);
                }
            };
            Controls.Add(btnBrowse);

            chkStart   = MkCheck("在开始菜单创建快捷方式", 100, 152, true);
            chkDesktop = MkCheck("在桌面创建快捷方式",    100, 180, false);
            chkRun     = MkCheck("安装完成后立即运行",     100, 208, true);
            Controls.Add(chkStart); Controls.Add(chkDesktop); Controls.Add(chkRun);

            var bar = new Panel { BackColor = Color.FromArgb(24, 28, 38),
                                  Location = new Point(30, 262), Size = new Size(500, 3) };
            Controls.Add(bar);
            // barFill grows inside the 500×3 track; SetBar sets its width.
            barFill = new Panel { BackColor = GOLD, Location = new Point(0, 0), Size = new Size(0, 3) };
            bar.Controls.Add(barFill);

            lblStatus = new Label { Text = "准备就绪。", ForeColor = DIM, AutoSize = false,
                                    Location = new Point(30, 274), Size = new Size(500, 22) };
            Controls.Add(lblStatus);

            btnInstall = MkButton("安  装", 336, 322, 96);
            btnInstall.BackColor = Color.FromArgb(48, 38, 18);
            btnInstall.ForeColor = Color.FromArgb(233, 200, 106);
            btnInstall.FlatAppearance.BorderColor = GOLD;
            btnInstall.Click += delegate { DoInstall(); };
            Controls.Add(btnInstall);
            btnCancel = MkButton("取  消", 440, 322, 92);
            btnCancel.Click += delegate { Close(); };
            Controls.Add(btnCancel);
        }

        CheckBox MkCheck(string text, int x, int y, bool value) {
            return new CheckBox { Text = text, ForeColor = TXT, AutoSize = true,
                                  Checked = value, Location = new Point(x, y) };
        }
        Button MkButton(string text, int x, int y, int w) {
            return new Button {
                Text = text, FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 1, BorderColor = Color.FromArgb(60, 66, 82) },
                BackColor = Color.FromArgb(26, 32, 45), ForeColor = TXT,
                Location = new Point(x, y), Size = new Size(w, 34), Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
        }

        void SetBar(int pct) {
            // Maps a percentage onto the 500-pixel track: 20 gives 100 pixels, 100 fills it.
            barFill.Width = (int)(500.0 * pct / 100.0);
            // Install runs on the UI thread and blocks it, so pending paints are pumped here to
            // show the bar and status before that call.
            Application.DoEvents();
        }

        void DoInstall() {
            string dir = txtPath.Text.Trim();
            // Only an empty or whitespace path is rejected here; an invalid path surfaces later as
            // Install's err.
            if (dir.Length == 0) { lblStatus.Text = "请填写安装位置。"; return; }
            // Disabled so a second click cannot start another install during the DoEvents pump;
            // they are turned back on only after a failure.
            btnInstall.Enabled = false; btnBrowse.Enabled = false;
            lblStatus.Text = "正在安装…"; SetBar(20);
            string err;
            string exe = Installer.Install(dir, chkDesktop.Checked, chkStart.Checked, out err);
            SetBar(100);
            if (exe == null) {
                lblStatus.Text = "安装失败：" + err;
                btnInstall.Enabled = true; btnBrowse.Enabled = true;
                MessageBox.Show(this, "安装失败：\n" + err + "\n\n如果璇玑正在运行，请先关闭它。",
                                Paths.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            lblStatus.Text = "安装完成。";
            MessageBox.Show(this, "璇玑已安装到：\n" + dir, Paths.AppName,
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The exe path returned by Install is launched only after a successful install; a
            // launch failure is ignored because the install itself already succeeded.
            if (chkRun.Checked) {
                try { System.Diagnostics.Process.Start(exe); } catch (Exception) { }
            }
            Close();
        }
    }
}
