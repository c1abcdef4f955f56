/*
 * Does the install and uninstall work. It copies the embedded application executable and this
 * setup program into a folder, creates Start menu and desktop shortcuts, and writes the
 * installed-programs entry. The allUsers flag picks both the registry hive and the common or
 * per-user shortcut folders, so Install and Uninstall must get the same value to find each other's
 * files and keys. Both stop running ZalreTra processes first so the executable can be replaced or
 * deleted. Existing reads back the entry Install writes, including InstallLocation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CyneRel
{
    internal static class Setup
    {
        /// <summary>
        /// Under UAC a non-elevated administrator normally gets false here, which is what leads
        /// Program to call RunElevated.
        /// </summary>
        public static bool IsAdmin
        {
            get
            {
                using (var wi = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(wi).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// Per-machine goes under Program Files via ShellFolder. Per-user goes under LocalAppData,
        /// for example %LOCALAPPDATA%\Programs\ZalreTra PC.
        /// </summary>
        public static string DefaultDir(bool allUsers)
        {
            return allUsers
                ? Path.Combine(ShellFolder(Environment.SpecialFolder.ProgramFiles), "ZalreTra PC")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\ZalreTra PC");
        }

        /// <summary>
        /// The shell's folder. Where there is none ("" under Mono for Program Files, the Start menu
        /// and the common desktop), windows\name in LocalApplicationData, so that paths stay
        /// absolute and the per-machine folders stay apart from the per-user ones.
        /// </summary>
        public static string ShellFolder(Environment.SpecialFolder f)
        {
            string p = Environment.GetFolderPath(f);
            // For example, an empty ProgramFiles result yields LocalAppData\windows\ProgramFiles,
            // with the enum name used as the folder name.
            return p.Length > 0 ? p : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "windows", f.ToString());
        }

        static RegistryKey Hive(bool allUsers)
        {
            // The 64-bit view is opened explicitly, so a 32-bit process still uses the 64-bit
            // Uninstall key rather than WOW6432Node.
            return RegistryKey.OpenBaseKey(allUsers ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64);
        }

        /// <summary>
        /// Checks the per-machine hive before the per-user one, so when both entries exist the
        /// per-machine one is reported. The folder and version are null if the key lacks those
        /// values. With no entry, allUsers comes back true.
        /// </summary>
        public static bool Existing(out bool allUsers, out string dir, out string version)
        {
            foreach (bool a in new[] { true, false })
            {
                using (var k = Hive(a).OpenSubKey(Info.UninstallPath))
                    if (k != null)
                    {
                        allUsers = a;
                        dir = k.GetValue("InstallLocation") as string;
                        version = k.GetValue("DisplayVersion") as string;
                        return true;
                    }
            }
            allUsers = true; dir = null; version = null;
            return false;
        }

        /// <summary>
        /// Asks each ZalreTra process to close its main window and kills it if it has not exited
        /// within 4 s, then waits up to 3 s more. Errors such as access denied or an already exited
        /// process are ignored.
        /// </summary>
        static void StopApp()
        {
            foreach (var p in Process.GetProcessesByName("ZalreTra"))
                using (p)
                {
                    try
                    {
                        p.CloseMainWindow();
                        if (!p.WaitForExit(4000)) p.Kill();
                        p.WaitForExit(3000);
                    }
                    catch { }
                }
        }

        /// <summary>
        /// Late-bound WScript.Shell COM, so no interop reference is needed; where the stand-in
        /// class WScript.Shell is compiled in (off Windows) it is taken instead, and it is no COM
        /// object to release. The folder is created first because Save writes the .lnk into it.
        /// </summary>
        static void Shortcut(string lnk, string target, string dir)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(lnk));
            var t = Type.GetType("WScript.Shell") ?? Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            var st = sc.GetType();
            st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
            st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { dir });
            st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
            st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "Nettoyage, protection et optimisation de Windows" });
            st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
            if (System.Runtime.InteropServices.Marshal.IsComObject(shell))
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sc);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            }
        }

        /// <summary>
        /// The Start menu Programs folder, common or per-user, with the product name as the
        /// shortcut file name.
        /// </summary>
        static string MenuLnk(bool allUsers)
        {
            return Path.Combine(ShellFolder(allUsers ? Environment.SpecialFolder.CommonPrograms : Environment.SpecialFolder.Programs), Info.Name + ".lnk");
        }
        static string DesktopLnk(bool allUsers)
        {
            return Path.Combine(ShellFolder(allUsers ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.DesktopDirectory), Info.Name + ".lnk");
        }

        public static void Install(string dir, bool allUsers, bool desktop, Action<string> log)
        {
            log("Fermeture d'ZalreTra s'il est ouvert…");
            // Running copies are closed first because an executable in use cannot be overwritten.
            StopApp();

            log("Copie des fichiers…");
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, Info.Exe);
            // The application is an embedded resource named exactly as Info.Exe, and File.Create
            // truncates any earlier copy.
            using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream(Info.Exe))
            using (var dst = File.Create(exe))
                src.CopyTo(dst);

            string self = Application.ExecutablePath;
            string uninstaller = Path.Combine(dir, Info.Uninst);
            // Full paths are compared so that, when setup already runs as the installed
            // uninstaller, it does not copy a file onto itself.
            if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(uninstaller), StringComparison.OrdinalIgnoreCase))
                File.Copy(self, uninstaller, true);

            log("Création des raccourcis…");
            Shortcut(MenuLnk(allUsers), exe, dir);
            // Without the desktop option, a shortcut left by an earlier install is removed.
            if (desktop) Shortcut(DesktopLnk(allUsers), exe, dir);
            else if (File.Exists(DesktopLnk(allUsers))) File.Delete(DesktopLnk(allUsers));

            log("Enregistrement dans « Programmes installés »…");
            // CreateSubKey also opens an existing key, so a reinstall overwrites the values in
            // place.
            using (var k = Hive(allUsers).CreateSubKey(Info.UninstallPath))
            {
                k.SetValue("DisplayName", Info.Name);
                k.SetValue("DisplayVersion", Info.Version);
                k.SetValue("Publisher", Info.Publisher);
                k.SetValue("DisplayIcon", exe + ",0");
                k.SetValue("InstallLocation", dir);
                // With no /from= here, running this command goes through the temp-copy stage in
                // Program.Main.
                k.SetValue("UninstallString", "\"" + uninstaller + "\" /uninstall");
                k.SetValue("QuietUninstallString", "\"" + uninstaller + "\" /uninstall /S");
                k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                // The size is in KiB. For example, 3,145,728 + 1,048,576 bytes gives 4,194,304 /
                // 1024 = 4096.
                k.SetValue("EstimatedSize", (int)((new FileInfo(exe).Length + new FileInfo(uninstaller).Length) / 1024), RegistryValueKind.DWord);
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                k.SetValue("DesktopShortcut", desktop ? 1 : 0, RegistryValueKind.DWord);
            }
            log("Installation terminée.");
        }

        public static void Uninstall(bool allUsers, string dir, bool purgeData)
        {
            // Each cleanup step catches its own errors so that one failure does not skip the rest.
            StopApp();
            foreach (string lnk in new[] { MenuLnk(allUsers), DesktopLnk(allUsers) })
                try { if (File.Exists(lnk)) File.Delete(lnk); } catch { }
            // Passing false makes an already missing key no error.
            try { Hive(allUsers).DeleteSubKeyTree(Info.UninstallPath, false); } catch { }
            try
            {
                // The startup entry is removed only from the current user's Run key, whatever
                // allUsers is.
                using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                    if (run != null) run.DeleteValue(Info.Name, false);
            }
            catch { }

            if (!string.IsNullOrEmpty(dir))
            {
                // Retries up to 20 times, 500 ms apart (about 10 s), because a process that just
                // stopped may not have released its file yet.
                for (int i = 0; i < 20; i++)
                {
                    try { File.Delete(Path.Combine(dir, Info.Exe)); } catch { }
                    try { File.Delete(Path.Combine(dir, Info.Uninst)); } catch { }
                    if (!File.Exists(Path.Combine(dir, Info.Exe)) && !File.Exists(Path.Combine(dir, Info.Uninst))) break;
                    System.Threading.Thread.Sleep(500);
                }
                // The folder is deleted only when empty, so anything else placed there stays.
                try { if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir); } catch { }
            }
            if (purgeData)
                try { Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalreTra"), true); } catch { }
        }

        /// <summary>
        /// The runas verb shows the UAC prompt. This method blocks until the child exits and
        /// returns its exit code. A declined prompt raises Win32Exception and yields -1.
        /// </summary>
        public static int RunElevated(string args)
        {
            try
            {
                using (var p = Process.Start(new ProcessStartInfo(Application.ExecutablePath, args) { UseShellExecute = true, Verb = "runas" }))
                {
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch (System.ComponentModel.Win32Exception) { return -1; }
        }

        public static void LaunchApp(string dir)
        {
            // Launch failures are ignored, so a silent install with /launch still returns 0.
            try { Process.Start(new ProcessStartInfo(Path.Combine(dir, Info.Exe)) { UseShellExecute = true, WorkingDirectory = dir }); } catch { }
        }
    }
}
