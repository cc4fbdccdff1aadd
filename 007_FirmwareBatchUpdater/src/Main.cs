/*
 * Holds the single main window and its view model, which the static constructor creates on first
 * access and binds as the window's data context.
 */
using FirmwareBatchUpdater.ViewModels;

namespace FirmwareBatchUpdater
{
    public static class Main
    {
        public static MainWindow Window { get; }

        public static MainViewModel ViewModel { get; }

        static Main()
        {
            Window = (MainWindow)System.Windows.Application.Current.MainWindow;
            Window.DataContext = ViewModel = new MainViewModel();
        }
    }
}
