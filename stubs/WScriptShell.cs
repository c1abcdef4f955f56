// Stand-in for the Windows shell's COM object WScript.Shell, which Mono lacks. The installer
// compiles it only when it is not built on Windows, and Setup.Shortcut then takes it in place of
// the COM ProgID. Save writes the shortcut's values as text lines into the .lnk file.
using System.IO;

namespace WScript
{
    internal sealed class Shell
    {
        public Shortcut CreateShortcut(string path)
        {
            return new Shortcut(path);
        }
    }

    internal sealed class Shortcut
    {
        readonly string path;
        public Shortcut(string path) { this.path = path; }

        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }
        public string Description { get; set; }

        public void Save()
        {
            File.WriteAllLines(path, new[] { "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory, "IconLocation=" + IconLocation, "Description=" + Description });
        }
    }
}
