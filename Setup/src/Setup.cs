/*
 * Installs a bundled Java game into a per-user folder under local application data, either
 * silently with /silent or behind a small progress window. Main waits until no game process from
 * that folder is running, then runs Install on a background thread, passing its progress and final
 * result back to the form through BeginInvoke. Install clears an earlier install kept under
 * another folder name and deletes or moves aside the previous runtime and jar. It then extracts
 * the embedded app.zip and writes shortcuts, an uninstall script and a per-user Uninstall registry
 * entry, with every path built from AppDir.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Setup {
	const string Name = "CrownPS";
	const string Key = "CrownPS";
	const string ExeName = "CrownPS.exe";
	const string JarName = "CrownPS.jar";
	static readonly string AppDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Name);

	[STAThread] static int Main(string[] args) {
		// Silent mode skips the running-game check and the window, and any exception from Install
		// propagates out of Main instead of being shown.
		bool silent = Array.Exists(args, a => a.Equals("/silent", StringComparison.OrdinalIgnoreCase));
		if (silent) {
			Install(null);
			return 0;
		}
		Application.EnableVisualStyles();
		while (GameRunning()) {
			DialogResult r = MessageBox.Show("CrownPS is still running.\n\nClose the game, then click Retry.", "CrownPS Setup", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
			if (r == DialogResult.Cancel) return 1;
		}
		Form form = new Form { Text = "CrownPS Setup", Width = 420, Height = 170, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterScreen, BackColor = Color.FromArgb(24, 32, 27), ForeColor = Color.FromArgb(240, 222, 170) };
		try { form.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch {}
		Label label = new Label { Text = "Installing CrownPS...", Left = 20, Top = 22, Width = 370, Font = new Font("Segoe UI", 10)};
		ProgressBar bar = new ProgressBar { Left = 20, Top = 58, Width = 365, Height = 22, Minimum = 0, Maximum = 100 };
		form.Controls.Add(label);
		form.Controls.Add(bar);
		Exception error = null;
		// Starting the worker on Shown means the window handle exists before the worker calls
		// BeginInvoke, which would otherwise throw.
		form.Shown += delegate {
			new Thread(delegate() {
				try {
					// Math.Min keeps the value within the bar's Maximum, since ProgressBar throws
					// on values above it.
					Install(delegate(int p) { form.BeginInvoke(new Action(delegate() { bar.Value = Math.Min(100, p); })); });
				} catch (Exception e) { error = e; }
				// This final callback runs whether Install succeeded or failed, so the form always
				// closes and Application.Run returns.
				form.BeginInvoke(new Action(delegate() {
					if (error != null) {
						MessageBox.Show(form, "Installation failed:\n" + error.Message, Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
					} else {
						label.Text = "Installed. Starting " + Name + "...";
						try { Process.Start(Path.Combine(AppDir, ExeName)); } catch {}
					}
					form.Close();
				}));
			}) { IsBackground = true }.Start();
		};
		Application.Run(form);
		// The worker sets error before queueing the final callback, so the value read here after
		// Run returns reflects the outcome.
		return error == null ? 0 : 1;
	}

	static void Install(Action<int> progress) {
		RemoveOldLorbefenInstall();
		Directory.CreateDirectory(AppDir);
		// Backups left by RemoveOrMoveAside in a previous run are cleared here, and failures are
		// ignored so a still-locked copy waits for the next install.
		foreach (string backup in Directory.GetFileSystemEntries(AppDir, "*.old-*")) TryDelete(backup);
		foreach (string item in new[] {"jre", JarName, ExeName, "CrownPS.jar.old"}) RemoveOrMoveAside(Path.Combine(AppDir, item));
		using (Stream zipStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.zip"))
		using (ZipArchive zip = new ZipArchive(zipStream, ZipArchiveMode.Read)) {
			int done = 0, total = zip.Entries.Count;
			foreach (ZipArchiveEntry entry in zip.Entries) {
				string target = Path.GetFullPath(Path.Combine(AppDir, entry.FullName));
				// Skips entries whose resolved path leaves AppDir, such as "../x.dll", and
				// appending the separator also rejects sibling folders that merely share AppDir's
				// name as a prefix.
				if (!target.StartsWith(AppDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
				if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(target);
				else {
					Directory.CreateDirectory(Path.GetDirectoryName(target));
					entry.ExtractToFile(target, true);
				}
				done++;
				// Extraction covers 0 to 95, reported every 20 entries. With 400 entries, entry
				// 200 reports 200*95/400 = 47. An archive under 20 entries reports nothing until
				// the final 100.
				if (progress != null && (done % 20) == 0) progress(done * 95 / total);
			}
		}
		string exe = Path.Combine(AppDir, ExeName);
		string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
		string startMenu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
		Shortcut(Path.Combine(desktop, Name + ".lnk"), exe);
		Shortcut(Path.Combine(startMenu, Name + ".lnk"), exe);
		string uninstall = Path.Combine(AppDir, "uninstall.cmd");
		File.WriteAllText(uninstall,
			"@echo off\r\n" +
			"taskkill /f /fi \"WINDOWTITLE eq " + Name + "\" >nul 2>&1\r\n" +
			"del \"" + Path.Combine(desktop, Name + ".lnk") + "\" >nul 2>&1\r\n" +
			"del \"" + Path.Combine(startMenu, Name + ".lnk") + "\" >nul 2>&1\r\n" +
			"reg delete \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + Key + "\" /f >nul 2>&1\r\n" +
			"rmdir /s /q \"" + AppDir + "\"\r\n" +
			"echo " + Name + " was removed. Game data in %USERPROFILE%\\.gunerrsp and .gunerrsps was kept.\r\n" +
			"pause\r\n");
		using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Key)) {
			key.SetValue("DisplayName", Name); key.SetValue("Publisher", "Lorbefen"); key.SetValue("DisplayVersion", "1.0");
			key.SetValue("DisplayIcon", exe); key.SetValue("InstallLocation", AppDir);
			key.SetValue("NoModify", 1, RegistryValueKind.DWord); key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
			// The uninstall entry copies the script to the temp folder and runs that copy, because
			// the script's rmdir deletes AppDir, where the original script lives.
			string deleter = Path.Combine(Path.GetTempPath(), "LorbefenTestRSPS-uninstall.cmd");
			key.SetValue("UninstallString", "cmd /c copy /y \"" + uninstall + "\" \"" + deleter + "\" >nul && \"" + deleter + "\"");
		}
		if (progress != null) progress(100);
	}

	static bool GameRunning() {
		bool running = false;
		foreach (string name in new[] {"CrownPS", "javaw", "java"}) {
			foreach (Process p in Process.GetProcessesByName(name)) {
				try {
					string file = p.MainModule.FileName;
					// Only executables under AppDir count, so unrelated Java processes are
					// ignored, and processes whose module path cannot be read throw and are
					// skipped.
					if (file.StartsWith(AppDir, StringComparison.OrdinalIgnoreCase)) running = true;
				} catch (Exception) {} finally { p.Dispose(); }
			}
		}
		return running;
	}

	static void RemoveOrMoveAside(string path) {
		if (!File.Exists(path) && !Directory.Exists(path)) return;
		// Retry for the short window after a launcher process exits.
		for (int i = 0; i < 5; i++) {
			if (TryDelete(path)) return;
			Thread.Sleep(400);
		}
		// Another process may still hold files inside the JRE.
		// Move it aside so the new JRE and JAR can install; the next install removes old copies.
		string aside = path + ".old-" + DateTime.Now.Ticks;
		// The tick suffix makes each name unique and matches the "*.old-*" pattern Install deletes
		// later, and a failed move throws and aborts the install.
		if (Directory.Exists(path)) Directory.Move(path, aside);
		else File.Move(path, aside);
	}

	static bool TryDelete(string path) {
		try {
			if (Directory.Exists(path)) Directory.Delete(path, true);
			else if (File.Exists(path)) File.Delete(path);
			// Also returns true when nothing exists at the path.
			return true;
		} catch (Exception) { return false; }
	}

	static void RemoveOldLorbefenInstall() {
		try {
			string old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorbefenTestRSPS");
			if (Directory.Exists(old)) Directory.Delete(old, true);
			string[] oldLinks = {
				Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Lorbefen Test RSPS.lnk"),
				Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Lorbefen Test RSPS.lnk")
			};
			foreach (string link in oldLinks) if (File.Exists(link)) File.Delete(link);
			// Passing false makes a missing key harmless, and any other failure here is swallowed
			// so the new install still proceeds.
			Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\LorbefenTestRSPS", false);
		} catch (Exception) {}
	}

	static void Shortcut(string lnk, string target) {
		// WScript.Shell is reached through late-bound COM, so each property is set by name, and
		// IconLocation's ",0" selects the first icon in the executable.
		Type t = Type.GetTypeFromProgID("WScript.Shell");
		object shell = Activator.CreateInstance(t);
		object link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
		Type lt = link.GetType();
		lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
		lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(target) });
		lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { target + ",0" });
		lt.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "Play " + Name });
		lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
	}
}
