/*
 * Removes the launcher for the current user, but only after checks and two confirmations. It stops
 * if the folder holds no launcher executable, or if any process named vodka is running. It then
 * deletes the Start-menu and desktop shortcuts and the per-user uninstall registry key. It deletes
 * the data folder only if the user chose that, and finally removes the install folder itself. Each
 * deletion swallows its own errors, so one failure does not stop the rest.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

// Mi Launcher Remove program. Asks twice: once for the launcher itself, and separately
// whether the save files go too.
static class Uninstall {
    public static void Run() {
        string installDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        // The executable's presence is the only test that this is an install folder, and it
        // matters: the final rmdir removes whatever folder this assembly was started from.
        if (!File.Exists(Path.Combine(installDir, "Mi Launcher.exe")))
        { MessageBox.Show("This is not an installed Mi Launcher folder.", "Uninstall Mi Launcher"); return; }
        if (Process.GetProcessesByName("vodka").Length > 0) {
            MessageBox.Show("The game is running: close it first.", "Uninstall Mi Launcher",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        const string KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MiLauncher";

        if (MessageBox.Show("Remove Mi Launcher from this PC?\n\n" +
                            "The game folder is not touched.", "Uninstall Mi Launcher",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        // Their saves are their investment: asked about separately, and defaulting to "keep"
        bool saves = Directory.Exists(Program.DataRoot) &&
                     MessageBox.Show("Also delete your saves and shader cache?\n\n" + Program.DataRoot +
                                     "\n\nNo = keep them (a later install finds them again).",
                                     "Uninstall Mi Launcher", MessageBoxButtons.YesNo,
                                     MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
                     == DialogResult.Yes;

        string[] links = {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Mi Launcher.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Mi Launcher.lnk")
        };
        foreach (string l in links) {
            try { if (File.Exists(l)) File.Delete(l); } catch {}
        }
        // The false argument makes a missing key no error; the catch covers other failures such as
        // denied access.
        try { Registry.CurrentUser.DeleteSubKeyTree(KEY, false); } catch {}
        if (saves) {
            try { Directory.Delete(Program.DataRoot, true); } catch {}
        }

        MessageBox.Show("Mi Launcher removed." + (saves ? "" : "\nSaves and cache kept in " + Program.DataRoot + "."),
                        "Uninstall Mi Launcher");

        ProcessStartInfo psi = new ProcessStartInfo();
        psi.FileName        = Path.Combine(Environment.SystemDirectory, "cmd.exe");
        // The folder holding this running executable is removed by a separate cmd.exe, started as
        // this one ends, that waits two seconds first; /d skips AutoRun commands, and /s /q removes
        // the whole tree without prompting.
        psi.Arguments       = "/d /c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + installDir + "\"";
        psi.CreateNoWindow  = true;
        psi.UseShellExecute = false;
        Process.Start(psi);
    }
}
