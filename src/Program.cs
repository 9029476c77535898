/*
 * Starts the WPF desktop client, or runs it once without a message loop for a command-line switch:
 * a self-test, or one of four previews that receives the argument after its switch. Every mode
 * builds the same Application and DesktopApplication first. Any exception during startup or the
 * run becomes exit code 1. Self-test failures go to standard error, and other failures show a
 * message box.
 */
using System;
using System.Linq;
using System.Net;
using System.Windows;

namespace PellaVan.Connect
{
    internal static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // Sets TLS 1.2 as the protocol for ServicePointManager-based connections across the
            // whole process, before any window or network work begins.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Switches are matched ignoring case, so "--SELF-TEST" also selects self-test mode.
            // Self-test is checked before every render switch.
            bool selfTest = args != null && args.Any(value => string.Equals(value, "--self-test", StringComparison.OrdinalIgnoreCase));
            int renderIndex = args == null ? -1 : Array.FindIndex(args, value => string.Equals(value, "--render-preview", StringComparison.OrdinalIgnoreCase));
            int renderLoginIndex = args == null ? -1 : Array.FindIndex(args, value => string.Equals(value, "--render-login", StringComparison.OrdinalIgnoreCase));
            int renderSettingsIndex = args == null ? -1 : Array.FindIndex(args, value => string.Equals(value, "--render-settings", StringComparison.OrdinalIgnoreCase));
            try
            {
                Application app = new Application();
                app.ShutdownMode = ShutdownMode.OnMainWindowClose;
                DesktopApplication desktop = new DesktopApplication();

                if (selfTest)
                {
                    desktop.ValidateSelfTest();
                    // Closing the main window lets the process return without ever entering the
                    // message loop.
                    desktop.MainWindow.Close();
                    return 0;
                }

                int renderTopologyIndex = args == null ? -1 : Array.FindIndex(args, value => string.Equals(value, "--render-topology", StringComparison.OrdinalIgnoreCase));
                // A render switch needs a following argument, so "--render-preview" given as the
                // last argument is ignored and the app starts normally. Only the first matching
                // switch in the order preview, login, settings, topology is used.
                if (renderIndex >= 0 && renderIndex + 1 < args.Length)
                {
                    desktop.RenderPreview(args[renderIndex + 1], false, false, false);
                    desktop.MainWindow.Close();
                    return 0;
                }

                if (renderLoginIndex >= 0 && renderLoginIndex + 1 < args.Length)
                {
                    desktop.RenderPreview(args[renderLoginIndex + 1], true, false, false);
                    desktop.MainWindow.Close();
                    return 0;
                }

                if (renderSettingsIndex >= 0 && renderSettingsIndex + 1 < args.Length)
                {
                    desktop.RenderPreview(args[renderSettingsIndex + 1], false, true, false);
                    desktop.MainWindow.Close();
                    return 0;
                }

                if (renderTopologyIndex >= 0 && renderTopologyIndex + 1 < args.Length)
                {
                    desktop.RenderPreview(args[renderTopologyIndex + 1], false, false, true);
                    desktop.MainWindow.Close();
                    return 0;
                }

                // Blocks in the message loop until the main window closes, as OnMainWindowClose
                // shuts the application down then.
                app.Run(desktop.MainWindow);
                return 0;
            }
            catch (Exception error)
            {
                if (selfTest)
                {
                    Console.Error.WriteLine(error.ToString());
                    return 1;
                }

                MessageBox.Show("PellaVan Connect could not start.\n\n" + error.Message, "PellaVan Connect", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
        }
    }
}
