// Stand-in for ZalreTra PC, the program that this installer delivers and that is not in this
// repository. It opens one window titled "ZalreTra PC" and does nothing else: that is all the
// installer does with it (Setup.LaunchApp starts it, Setup.StopApp asks its main window to close).
using System;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static void Main()
    {
        Application.Run(new Form { Text = "ZalreTra PC" });
    }
}
