/*
 * Connects the window's UI events to the shared view model from Main. Choosing a firmware file
 * sets its path. Closing is refused while an upload runs, and the view model is disposed once the
 * window has closed. Password boxes are editable only while focused, and grid selection is copied
 * onto each card's IsSelected flag.
 */
using FirmwareBatchUpdater.ViewModels;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Converters;

namespace FirmwareBatchUpdater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Properties

        /// <summary>
        /// The first read runs Main's static constructor, which casts
        /// Application.Current.MainWindow, so that property must already refer to this window.
        /// </summary>
        public MainViewModel ViewModel => Main.ViewModel;

        #endregion

        #region Constructors

        public MainWindow()
        {
            InitializeComponent();
        }

        #endregion

        #region Event Handlers

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Opening the window creates the view model, which starts the first discovery.
            _ = ViewModel;
        }

        private void ButtonOpenFirmwareFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFirmware();
        }

        private void OpenFirmware()
        {
            OpenFileDialog dialog = new OpenFileDialog { Title = "Select SP-ICE-3 Firmware Image", Filter = "SP-ICE-3 Firmware Image|update*.tar.bz2;components*.tar.bz2|All|*.*", CheckPathExists = true, Multiselect = false };
            // ShowDialog returns a nullable bool, so only an explicit true updates the path; a
            // cancelled dialog keeps the previous path.
            if (dialog.ShowDialog(this) == true)
                ViewModel.FirmwarePath = dialog.FileName;

            // Focus goes back to the grid whether or not a file was chosen.
            DataGridCards.Focus();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (ViewModel.IsUploadingFirmware)
            {
                MessageBox.Show($"Do not close the {Title} while the firmware image is being uploaded.\r\n\r\nIncomplete upload will result in a failed update.", "Firmware Uploading!", MessageBoxButton.OK, icon: MessageBoxImage.Exclamation);
                // Cancelling keeps the window open for as long as the upload flag is true when a
                // close is attempted.
                e.Cancel = true;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Closed follows only a Closing that was not cancelled, so the upload flag was false
            // at that check.
            ViewModel.Dispose();
        }

        private void TextBoxCardPassword_GotFocus(object sender, RoutedEventArgs e)
        {
            // This pairs with the LostFocus handler so the text can be edited only while the box
            // has focus.
            if (sender is TextBox t)
                t.IsReadOnly = false;
        }

        private void TextBoxCardPassword_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox t)
                t.IsReadOnly = true;
        }

        private void TextBoxFirmwarePath_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenFirmware();
        }

        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Removed cards are cleared before added ones are set, so a card in both lists ends up
            // selected; OfType skips items that are not cards.
            foreach (CardViewModel card in e.RemovedItems.OfType<CardViewModel>())
                card.IsSelected = false;

            foreach (CardViewModel card in e.AddedItems.OfType<CardViewModel>())
                card.IsSelected = true;
        }
        #endregion
    }
}
