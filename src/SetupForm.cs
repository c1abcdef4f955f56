/*
 * The install window shows any installed version and lets the user pick per-machine or per-user
 * scope, the folder, a desktop shortcut and launching the app. Install then runs either in-process
 * through Setup.Install, which feeds its progress lines to Log, or as an elevated silent child
 * when per-machine is chosen without admin rights. After a successful install, the Install button
 * is disabled and Cancel is relabelled to close.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CyneRel
{
    /// <summary>
    /// The install window of every run without /S. It offers what Setup does and nothing more.
    /// Install runs on the UI thread, so the log is repainted after each line to show it as it
    /// comes.
    /// </summary>
    internal sealed class SetupForm : Form
    {
        internal readonly Label state = new Label { Bounds = new Rectangle(12, 12, 496, 34) };
        internal readonly RadioButton allUsers = new RadioButton { Text = "Pour tous les utilisateurs de cet ordinateur", Bounds = new Rectangle(12, 50, 496, 22) };
        internal readonly RadioButton currentUser = new RadioButton { Text = "Pour moi uniquement", Bounds = new Rectangle(12, 74, 496, 22) };
        internal readonly TextBox folder = new TextBox { Bounds = new Rectangle(12, 124, 496, 22) };
        internal readonly CheckBox desktop = new CheckBox { Text = "Créer un raccourci sur le Bureau", Checked = true, Bounds = new Rectangle(12, 154, 496, 22) };
        internal readonly CheckBox launch = new CheckBox { Text = "Lancer ZalreTra PC à la fin de l'installation", Bounds = new Rectangle(12, 178, 496, 22) };
        internal readonly ListBox log = new ListBox { Bounds = new Rectangle(12, 208, 496, 140) };
        internal readonly Button install = new Button { Text = "Installer", Bounds = new Rectangle(332, 360, 85, 28) };
        internal readonly Button cancel = new Button { Text = "Annuler", Bounds = new Rectangle(423, 360, 85, 28) };

        public SetupForm()
        {
            Text = "Installation de " + Info.Name + " " + Info.Version;
            ClientSize = new Size(520, 400);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.AddRange(new Control[] { state, allUsers, currentUser, new Label { Text = "Dossier d'installation :", Bounds = new Rectangle(12, 104, 496, 18) }, folder, desktop, launch, log, install, cancel });

            bool all; string dir, version;
            // When nothing is reported as installed, the label stays empty, but all and dir still
            // take Setup.Existing's out values, and a null dir falls back to the default folder
            // for that scope.
            if (Setup.Existing(out all, out dir, out version))
                state.Text = "La version " + version + " de " + Info.Name + " est installée ; la version " + Info.Version + " la remplacera.";
            (all ? allUsers : currentUser).Checked = true;
            folder.Text = dir ?? Setup.DefaultDir(all);

            // A change in either radio button flips allUsers too, so this one handler covers both.
            // It replaces any folder the user typed.
            allUsers.CheckedChanged += (s, e) => folder.Text = Setup.DefaultDir(allUsers.Checked);
            install.Click += (s, e) => Install();
            cancel.Click += (s, e) => Close();
        }

        /// <summary>
        /// Per-machine without admin rights, the elevated child does the silent install that
        /// Program.Main reads, and its exit code tells how it went. On any error the window stays
        /// open for another try.
        /// </summary>
        void Install()
        {
            string dir = folder.Text;
            if (allUsers.Checked && !Setup.IsAdmin)
            {
                // For example, folder C:\X with the shortcut unchecked and launch checked gives:
                // /S "/D=C:\X" /nodesktop /launch.
                int r = Setup.RunElevated("/S \"/D=" + dir + "\"" + (desktop.Checked ? "" : " /nodesktop") + (launch.Checked ? " /launch" : ""));
                // Exit code 2 is reported as a failed install, and any other nonzero code as
                // refused elevation.
                if (r != 0) { Warn(r == 2 ? "L'installation a échoué." : "Droits administrateur refusés."); return; }
                Log("Installation terminée.");
            }
            else
                try
                {
                    Setup.Install(dir, allUsers.Checked, desktop.Checked, Log);
                    if (launch.Checked) Setup.LaunchApp(dir);
                }
                catch (Exception ex) { Warn(ex.Message); return; }
            // Reached only after success, so the same install cannot be started twice.
            install.Enabled = false;
            cancel.Text = "Fermer";
        }

        void Log(string line)
        {
            log.Items.Add(line);
            // Scrolls so the newest line stays in view.
            log.TopIndex = log.Items.Count - 1;
            log.Update();
        }

        void Warn(string msg)
        {
            MessageBox.Show(msg, Info.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
