/*
 * Drives the setup window inside the test process: it sets its controls and clicks install. It
 * then checks the installed files and the per-user registry entry, and checks that a second window
 * reloads those settings. It removes the install afterwards.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace CyneRel
{
    public class SetupFormTests
    {
        [Fact]
        public void InstallsPerUserFromTheWindow()
        {
            // A unique folder, so that leftovers from other runs cannot affect the checks.
            string dir = Path.Combine(Path.GetTempPath(), "zt-form-" + Guid.NewGuid().ToString("N"));
            // The finally uninstalls even when an assertion fails, so the real per-user registry
            // is not left with an entry.
            try
            {
                using (var form = new SetupForm())
                {
                    form.Show();
                    form.currentUser.Checked = true;
                    form.folder.Text = dir;
                    form.desktop.Checked = false;
                    form.launch.Checked = false;
                    // The click runs the install before returning, so the assertions below see its
                    // result.
                    form.install.PerformClick();

                    Assert.Equal("Installation terminée.", form.log.Items[form.log.Items.Count - 1]);
                    Assert.False(form.install.Enabled);
                    Assert.Equal("Fermer", form.cancel.Text);
                }
                Assert.True(File.Exists(Path.Combine(dir, Info.Exe)));
                Assert.True(File.Exists(Path.Combine(dir, Info.Uninst)));
                using (var k = Registry.CurrentUser.OpenSubKey(Info.UninstallPath))
                    Assert.Equal(dir, k.GetValue("InstallLocation"));

                // A fresh window must pick up the per-user choice, the folder and the installed
                // version from the existing install.
                using (var again = new SetupForm())
                {
                    Assert.True(again.currentUser.Checked);
                    Assert.Equal(dir, again.folder.Text);
                    Assert.Contains("La version " + Info.Version + " ", again.state.Text);
                }
            }
            finally { Setup.Uninstall(false, dir, false); }
        }
    }
}
