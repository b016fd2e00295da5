using System;
using System.Diagnostics;
using System.IO;

namespace VexStub
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // BaseDirectory is the stub's own folder rather than the current directory, so
            // starting it from a shortcut still finds the launcher.
            string launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                           "program", "vexRPG Launcher.exe");
            if (!File.Exists(launcher))
            {
                System.Windows.Forms.MessageBox.Show(
                    "Nem találom a launchert:\n" + launcher +
                    "\n\nTelepítsd újra a game-portal.example weboldalról.",
                    "vexRPG", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return 1;
            }
            try
            {
                // Átadjuk a parancssori argokat is, és az
                // indítás a launcher mappájából történik.
                ProcessStartInfo psi = new ProcessStartInfo(launcher,
                                                            string.Join(" ", Array.ConvertAll(args, Quote)));
                // Shell execution lets Windows show the elevation prompt, and cancelling it throws
                // the Win32Exception caught below.
                psi.UseShellExecute = true;
                psi.WorkingDirectory = Path.GetDirectoryName(launcher);
                Process.Start(psi);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // A felhasználó elutasította az UAC-kérdést — csendben kilépünk.
            }
            // Exit code 0 also covers a declined elevation prompt.
            return 0;
        }

        static string Quote(string s)
        {
            // Only arguments containing a space or a quote are wrapped, and inner quotes get a
            // backslash, so my "x" becomes "my \"x\"".
            return (s.IndexOfAny(new char[] { ' ', '"' }) < 0)
                 ? s : "\"" + s.Replace("\"", "\\\"") + "\"";
        }
    }
}
