using System;
using System.IO;
using System.Windows;

namespace SPICE3PowerCalibrator
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
        public static extern bool AttachConsole(int processId);

        private void App_Startup(object sender, StartupEventArgs e)
        {
            // No argument opens the window. Any first argument that is not an existing file or folder
            // goes to the command-line parser, so a mistyped path ends up there as an option error.
            if (e.Args.Length > 0 && !File.Exists(e.Args[0]) && !System.IO.Directory.Exists(e.Args[0]))
            {
                // -1 attaches to the parent process's console so that Console output from the CLI
                // reaches the calling shell.
                AttachConsole(-1);
                var cli = new CLI();
                var status = cli.Main(e.Args);
                // The CLI status becomes the process exit code: 0 on success, 1 otherwise.
                Shutdown(status);
            }
            else
            {
                var w = new MainWindow();
                // Open file path given in command args as initial value
                if (e.Args.Length == 1)
                {
                    try
                    {
                        var attr = File.GetAttributes(e.Args[0]);
                        if (attr.HasFlag(FileAttributes.Directory))
                        {
                            w.OpenFolder(e.Args[0]);
                        }
                        else
                        {
                            w.OpenFile(e.Args[0]);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A load failure is reported, but the window is still shown.
                        MessageBox.Show(ex.Message);
                    }
                }
                w.Show();
            }
        }

        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            string message = "The following error has occurred:\n";
            for (var ex = e.Exception; ex != null; ex = ex.InnerException)
            {
                message += $"\n{ex.Message}";
            }
            MessageBox.Show(message, "ERROR");
            // Marking the exception handled keeps the application running after the message that
            // lists the whole inner-exception chain.
            e.Handled = true;
        }
    }
}
