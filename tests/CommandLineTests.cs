/*
 * Runs the built installer and then its uninstaller as separate mono processes, each with
 * environment variables that point into one throwaway folder. The tests then check the files, the
 * shortcut text lines and the Mono registry XML that the processes leave there. Uninstall tests
 * read the uninstall command from that XML and poll until the removals show.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace CyneRel
{
    /// <summary>
    /// Runs the built installer as its users do, under Mono, with HOME (the per-user registry),
    /// MONO_REGISTRY_PATH (the per-machine one), XDG_DATA_HOME (LocalApplicationData) and TMPDIR
    /// in a folder of the test's own.
    /// </summary>
    public class CommandLineTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own unique folder and
        /// tests cannot see each other's installs.
        /// </summary>
        readonly string home = Path.Combine(Path.GetTempPath(), "zt-home-" + Guid.NewGuid().ToString("N"));
        string Data { get { return Path.Combine(home, "data"); } }
        string Entry { get { return Path.Combine(home, @".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/zalretrapc/values.xml"); } }
        string Menu { get { return Path.Combine(Data, "windows", "Programs", Info.Name + ".lnk"); } }

        public CommandLineTests() { Directory.CreateDirectory(home); }
        /// <summary>
        /// Cleanup errors are swallowed so that a leftover file cannot fail an otherwise passing
        /// test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(home, true); } catch { } }

        int Run(string exe, string args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false };
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Data;
            psi.EnvironmentVariables["TMPDIR"] = home;
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(home, "machine");
            using (var p = Process.Start(psi))
            {
                // A process that has not exited after 60 s fails the test instead of hanging the
                // run.
                Assert.True(p.WaitForExit(60000));
                return p.ExitCode;
            }
        }

        string Value(string name)
        {
            // Single throws if the value is missing or appears twice, so an absent registry value
            // fails the test.
            return XDocument.Load(Entry).Root.Elements("value").Single(v => (string)v.Attribute("name") == name).Value;
        }

        [Fact]
        public void SilentPerUserInstallThenQuietUninstallWithPurge()
        {
            string dir = Path.Combine(home, "ZalreTra PC");
            Assert.Equal(0, Run(typeof(Setup).Assembly.Location, "/S /user \"/D=" + dir + "\" /nodesktop"));

            string exe = Path.Combine(dir, Info.Exe), uninst = Path.Combine(dir, Info.Uninst);
            using (var payload = new MemoryStream())
            {
                typeof(Setup).Assembly.GetManifestResourceStream(Info.Exe).CopyTo(payload);
                // The installed program must be byte-for-byte the resource embedded in the
                // installer assembly.
                Assert.Equal(payload.ToArray(), File.ReadAllBytes(exe));
            }
            Assert.True(File.Exists(uninst));
            Assert.Contains("TargetPath=" + exe, File.ReadAllLines(Menu));
            // The only .lnk anywhere under home is the menu one, which shows that /nodesktop
            // suppressed the desktop shortcut.
            Assert.Equal(new[] { Menu }, Directory.GetFiles(home, "*.lnk", SearchOption.AllDirectories));
            Assert.Equal(dir, Value("InstallLocation"));
            Assert.Equal(Info.Version, Value("DisplayVersion"));
            string quiet = Value("QuietUninstallString");
            Assert.Equal("\"" + uninst + "\" /uninstall /S", quiet);

            // A file the installer did not write, which must survive uninstall.
            File.WriteAllText(Path.Combine(dir, "mine.txt"), "");
            // Created so that /purge has a data folder to delete.
            Directory.CreateDirectory(Path.Combine(Data, "ZalreTra"));
            // Strips the quoted path and the following space from the quiet command: length plus 2
            // quotes plus 1 space, leaving "/uninstall /S".
            Assert.Equal(0, Run(uninst, quiet.Substring(uninst.Length + 3) + " /purge"));
            // Waits up to 30 s (150 × 200 ms) for the entry, the uninstaller and the data folder
            // to disappear, so removal that ends after the process exits still passes.
            for (int i = 0; i < 150 && (File.Exists(Entry) || File.Exists(uninst) || Directory.Exists(Path.Combine(Data, "ZalreTra"))); i++)
                Thread.Sleep(200);

            Assert.False(File.Exists(Entry));
            Assert.False(File.Exists(Menu));
            Assert.False(File.Exists(exe));
            Assert.False(File.Exists(uninst));
            Assert.False(Directory.Exists(Path.Combine(Data, "ZalreTra")));
            Assert.True(File.Exists(Path.Combine(dir, "mine.txt")));
        }

        /// <summary>As root, so per-machine without elevation, into a folder outside Program Files.</summary>
        [Fact]
        public void PerMachineInstallInCustomFolderUninstallsPerMachine()
        {
            string dir = Path.Combine(home, "Apps"), uninst = Path.Combine(dir, Info.Uninst);
            string entry = Path.Combine(home, "machine/LocalMachine/software/microsoft/windows/currentversion/uninstall/zalretrapc/values.xml");
            string menu = Path.Combine(Data, "windows", "CommonPrograms", Info.Name + ".lnk");
            Assert.Equal(0, Run(typeof(Setup).Assembly.Location, "/S \"/D=" + dir + "\""));
            Assert.True(File.Exists(entry) && File.Exists(menu));

            Assert.Equal(0, Run(uninst, "/uninstall /S"));
            for (int i = 0; i < 150 && (File.Exists(entry) || Directory.Exists(dir)); i++)
                Thread.Sleep(200);
            Assert.False(File.Exists(entry));
            Assert.False(File.Exists(menu));
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void InstallErrorExitsTwoAndRegistersNothing()
        {
            string file = Path.Combine(home, "file");
            File.WriteAllText(file, "");
            // /D points inside an ordinary file, so the folder cannot be created, and the expected
            // exit code is 2.
            Assert.Equal(2, Run(typeof(Setup).Assembly.Location, "/S /user \"/D=" + Path.Combine(file, "ZalreTra PC") + "\""));
            Assert.False(File.Exists(Entry));
        }
    }
}
