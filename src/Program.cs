/*
 * Parses the command-line options, derives a per-site profile key and data folder, then either
 * hands off to an installed update or runs one workspace window per site under a named mutex.
 * After the window closes, it tries to open any update installed during the session.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace GarreMex.Desktop
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            var baseUri = new Uri("https://vu-community.example");
            var local = false;
            bool smoke = false;
            for (var i = 0; i < args.Length; i++)
            {
                // A trailing "--local" with no value after it is ignored.
                if (args[i] == "--local" && i + 1 < args.Length) { baseUri = new Uri(args[++i]); local = true; }
                else if (args[i] == "--smoke") smoke = true;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Only scheme, host and port feed the digest, so addresses differing only in path
            // share one profile, data folder and mutex.
            var profileKey = Vault.Digest(baseUri.GetLeftPart(UriPartial.Authority)).Substring(0, 20);
            var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarreMex", "Community Desktop", profileKey);
            var updates = new WindowsUpdates(baseUri, dataFolder);
            // Smoke runs never hand off to an installed update.
            if (!smoke && updates.OpenInstalled()) return;
            var updateInstalled = false;
            using (var once = new Mutex(false, "Local\\GarreMex-" + profileKey))
            {
                try
                {
                    // A zero timeout means a second instance for the same site exits at once.
                    if (!once.WaitOne(0)) { MessageBox.Show("V.U. Community is already open for this site.", "V.U. Community"); return; }
                }
                catch (AbandonedMutexException)
                {
                    // Continue normally.
                }
                try
                {
                    using (var window = new WorkspaceWindow(baseUri, dataFolder, local, smoke, updates))
                    {
                        Application.Run(window);
                        // Read before disposal ends the window's lifetime.
                        updateInstalled = window.UpdateInstalled;
                    }
                }
                finally
                {
                    once.ReleaseMutex();
                }
            }
            // Runs after the mutex is released.
            if (updateInstalled && !updates.OpenInstalled()) MessageBox.Show("The update is ready. Open GarreMex again to start it.", "V.U. Community");
        }
    }
}
