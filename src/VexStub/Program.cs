using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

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
            catch (System.ComponentModel.Win32Exception ex)
            {
                // 1223 (ERROR_CANCELLED): a felhasználó elutasította az UAC-kérdést — csendben kilépünk.
                // Minden más hibát megmutatunk.
                if (ex.NativeErrorCode != 1223)
                {
                    System.Windows.Forms.MessageBox.Show(
                        "Nem sikerült elindítani a launchert:\n" + launcher + "\n\n" + ex.Message,
                        "vexRPG", System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                    return 1;
                }
            }
            // Exit code 0 also covers a declined elevation prompt.
            return 0;
        }

        static string Quote(string s)
        {
            // Empty arguments and those containing a space or a quote are wrapped; inner quotes get a
            // backslash, and the backslashes before a quote or the closing quote are doubled, so
            // my "x" becomes "my \"x\"" and C:\a b\ becomes "C:\a b\\".
            return (s.Length > 0 && s.IndexOfAny(new char[] { ' ', '"' }) < 0)
                 ? s : "\"" + Regex.Replace(Regex.Replace(s, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";
        }
    }
}
