using System;
using System.Windows;
using System.Windows.Controls;

namespace SPICE3Config
{
    /// <summary>
    /// A refresh button; the window that places it reloads its selected tab on Clicked.
    /// </summary>
    public partial class RefreshControl : UserControl
    {
        public event EventHandler? Clicked;

        public RefreshControl()
        {
            InitializeComponent();
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
