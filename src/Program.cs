/*
 * Entry point that picks one of three paths from its switches: uninstall, silent install, or the
 * interactive setup form. Uninstall runs in two stages. Started without /from=, it copies itself
 * to the temp folder and relaunches that copy with the install folder appended, so the copy can
 * delete the folder it came from. A per-machine uninstall without admin rights is relaunched
 * elevated, while a silent per-machine install without them returns 5. The exit code is 0 on
 * success, 1 when cancelled or refused, and 2 when a silent install throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CyneRel
{
    internal static class Program
    {
        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

        /// <summary>
        /// Returns the rest of the first argument that starts with prefix (case-insensitive), with
        /// quotes trimmed from both ends. For example, prefix "/D=" and argument "/d=C:\Apps" give
        /// "C:\Apps". Returns null when no argument matches.
        /// </summary>
        static string Arg(string[] args, string prefix)
        {
            string a = args.FirstOrDefault(x => x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            return a == null ? null : a.Substring(prefix.Length).Trim('"');
        }

        /// <summary>
        /// Matches the whole argument ignoring case, so "/S" matches "/s" but not "/Silent".
        /// </summary>
        static bool Has(string[] args, string flag)
        {
            return args.Any(x => x.Equals(flag, StringComparison.OrdinalIgnoreCase));
        }

        [STAThread]
        static int Main(string[] args)
        {
            // Any failure to bind or call the native function is swallowed so setup still runs. It
            // is called before any window exists.
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            bool silent = Has(args, "/S");

            if (Has(args, "/uninstall"))
            {
                string from = Arg(args, "/from=");
                if (from == null)
                {
                    // Lancé depuis « Applications et fonctionnalités » : on recopie le
                    // désinstalleur dans le dossier temporaire pour pouvoir supprimer
                    // le dossier d'installation d'où nous sommes lancés.
                    string tmp = Path.Combine(Path.GetTempPath(), "ZalreTra-desinstallation-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                    File.Copy(Application.ExecutablePath, tmp, true);
                    // Rebuilds the arguments, quoting any that contain a space, and appends the
                    // running folder. For example, "/uninstall /S" becomes /uninstall /S
                    // "/from=C:\Program Files\ZalreTra PC".
                    string inner = string.Join(" ", args.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a)) + " \"/from=" + Path.GetDirectoryName(Application.ExecutablePath) + "\"";
                    // The copy is not waited on. This process returns at once, so its file in the
                    // install folder is released, and the temp working directory keeps that folder
                    // from being held as the current directory.
                    Process.Start(new ProcessStartInfo(tmp, inner) { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
                    return 0;
                }

                string dir = from;
                // Per-machine is inferred from the path lying under either Program Files folder, or
                // from the per-machine entry naming this folder, for a custom folder elsewhere.
                bool machine; string location, version;
                // Existing is consulted only when neither Program Files prefix matches, and its
                // out values are compared only after it returns true.
                bool allUsers = dir.StartsWith(Setup.ShellFolder(Environment.SpecialFolder.ProgramFiles), StringComparison.OrdinalIgnoreCase)
                             || dir.StartsWith(Setup.ShellFolder(Environment.SpecialFolder.ProgramFilesX86), StringComparison.OrdinalIgnoreCase)
                             || (Setup.Existing(out machine, out location, out version) && machine && string.Equals(location, dir, StringComparison.OrdinalIgnoreCase));
                // In a silent run /purge alone decides data removal. Interactively it is replaced
                // by the answer to the second question.
                bool purge = Has(args, "/purge");

                if (!silent)
                {
                    if (MessageBox.Show("Désinstaller ZalreTra PC de cet ordinateur ?", Info.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                        return 1;
                    // Button2 makes No the default, so pressing Enter keeps the user's data.
                    purge = MessageBox.Show("Supprimer aussi vos données ZalreTra (sauvegardes du registre, rapports) ?\n\nRépondez Non pour les garder en cas de réinstallation.", Info.Name,
                                            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
                }

                if (allUsers && !Setup.IsAdmin)
                {
                    // The elevated child gets /S so it shows no prompts, plus the folder and purge
                    // choice already made. Its exit code picks which message this process shows.
                    int r = Setup.RunElevated("/uninstall /S \"/from=" + dir + "\"" + (purge ? " /purge" : ""));
                    // A declined UAC prompt (-1 from RunElevated) or any non-zero exit from the
                    // child is reported as refused rights.
                    return r == 0 ? Done(silent) : Fail(silent, "Droits administrateur refusés.");
                }

                Setup.Uninstall(allUsers, dir, purge);
                return Done(silent);
            }

            // Installation
            if (silent)
            {
                // Silent installs default to per-machine; /user selects the per-user folder and
                // registry hive.
                bool allUsers = !Has(args, "/user");
                // For example, "/D=D:\Tools\ZalreTra" overrides the folder; otherwise Program
                // Files or LocalAppData\Programs is used.
                string dir = Arg(args, "/D=") ?? Setup.DefaultDir(allUsers);
                try
                {
                    // Without admin rights a per-machine install is refused with 5 rather than
                    // elevated. Any exception thrown by Install or LaunchApp gives 2.
                    if (allUsers && !Setup.IsAdmin) return 5;
                    // The progress log is discarded because nothing is shown in silent mode.
                    Setup.Install(dir, allUsers, !Has(args, "/nodesktop"), _ => { });
                    if (Has(args, "/launch")) Setup.LaunchApp(dir);
                    return 0;
                }
                catch { return 2; }
            }
            Application.Run(new SetupForm());
            return 0;
        }

        /// <summary>
        /// Shows a message only when not silent; the return value becomes the process exit code.
        /// </summary>
        static int Done(bool silent)
        {
            if (!silent) MessageBox.Show("ZalreTra PC a été désinstallé.", Info.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        static int Fail(bool silent, string msg)
        {
            if (!silent) MessageBox.Show(msg, Info.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }
    }
}
