using OBNELIN.SPICE3;
using System;
using System.Windows;
using System.Windows.Controls;

namespace SPICE3Config
{
    /// <summary>
    /// Interaction logic for MotfConfigControl.xaml
    /// </summary>
    public partial class MotfConfigControl : UserControl
    {
        /// <summary>
        /// Raised when the selected module changes
        /// </summary>
        public event EventHandler<GenericEventArgs<int>> ModuleChanged;

        /// <summary>
        /// Raised when the selected source changes
        /// </summary>
        public event EventHandler<GenericEventArgs<MotfSourceType>> SourceChanged;

        private static DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof(MotfSource), typeof(MotfConfigControl), new PropertyMetadata(new PropertyChangedCallback(onEncoderChanged)));

        /// <summary>
        /// Gets or sets which encoder/input is to be selected
        /// </summary>
        public MotfSource Source
        {
            get { return (MotfSource)this.GetValue(SourceProperty); }
            set { this.SetValue(SourceProperty, value); }
        }

        // a dependency-property's Setter gets called *after* its Change event, and this event
        // is subscribed to in the code above, so this cannot be used to validate/modify the property value
        private static void onEncoderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Creates a new instance of the MotfConfigControl class
        /// </summary>
        public MotfConfigControl()
        {
            InitializeComponent();
            cmbSource.ItemsSource = System.Enum.GetNames(typeof(MotfSourceType));
        }

        // when the selected source type changes:
        // - show/hide message about quadcounters
        // - fire SourceChanged event
        // - populate module list
        // - set selected module to 0, firing ModuleChanged if necessary
        private void cmbSource_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox sourceSelectionBox = sender as ComboBox;

            // Without a SourceChanged subscriber the whole block is skipped, so the label and the
            // module list are never updated.
            if (SourceChanged != null && sourceSelectionBox != null && sourceSelectionBox.SelectedValue != null)
            {
                // The items are enum names rather than values, which is why the selection is
                // parsed back from a string.
                MotfSourceType sourceType = (MotfSourceType)Enum.Parse(typeof(MotfSourceType), (string)sourceSelectionBox.SelectedValue);
                // Engine always offers 4 modules, QuadratureDecoder offers as many as its module
                // count, and any other source offers none, leaving the module list empty.
                int moduleCount = sourceType == MotfSourceType.Engine ? 4 : sourceType == MotfSourceType.QuadratureDecoder ? QuadratureDecoderConfig.ModuleCount : 0;
                if (sourceType == MotfSourceType.Engine) lblMsg.Visibility = Visibility.Visible;
                else lblMsg.Visibility = Visibility.Collapsed;
                // SourceChanged is raised before the module list is rebuilt, so listeners see the
                // new source while the module is still the old one.
                SourceChanged(this, new GenericEventArgs<MotfSourceType>(sourceType));

                // fill module list
                cmbModule.Items.Clear();
                for (int i = 0; i < moduleCount; i++)
                { cmbModule.Items.Add(i); }
                // Clearing the items triggers cmbModule_SelectionChanged with a null value, which
                // is ignored; selecting index 0 then raises ModuleChanged for module 0. When the
                // list is empty, index 0 selects nothing.
                cmbModule.SelectedIndex = 0;
            }
        }

        // when the selected module changes, fire ModuleChanged event
        private void cmbModule_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ModuleChanged != null)
            {
                ComboBox moduleSelectionBox = sender as ComboBox;
                if (moduleSelectionBox != null && moduleSelectionBox.SelectedValue != null)
                {
                    // Module items are boxed ints added by cmbSource_SelectionChanged, so this
                    // unboxing cast relies on that.
                    int moduleIndex = (int)moduleSelectionBox.SelectedValue;
                    ModuleChanged(this, new GenericEventArgs<int>(moduleIndex));
                }
            }
        }
    }
}
