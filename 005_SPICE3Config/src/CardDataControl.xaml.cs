using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using OBNELIN.SPICE3.ClientLib;

namespace SPICE3Config
{
    /// <summary>
    /// Read-only view of what the card returns for one part of its configuration, one row per
    /// value. SystemControl, ScannerControl and ProcessControl say which part in Read.
    /// </summary>
    public abstract partial class CardDataControl : UserControl
    {
        private ClientAPI _Client;
        public ClientAPI Client
        {
            get
            {
                return _Client;
            }
            set
            {
                _Client = value;
                Refresh();
            }
        }

        protected CardDataControl()
        {
            InitializeComponent();
        }

        protected abstract object Read(ClientAPI client);

        /// <summary>
        /// Reads again from a connected card; without one the view is empty.
        /// </summary>
        public void Refresh()
        {
            lvValues.ItemsSource = (Client != null && Client.Connected) ? Rows("", Read(Client)).ToArray() : null;
        }

        /// <summary>
        /// Lists are opened element by element, and objects that don't print themselves property by
        /// property, so each row shows a value, e.g. "Heads[0].EnableFieldCorrection".
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> Rows(string name, object value)
        {
            if (value is IEnumerable items && !(value is string))
                return items.Cast<object>().SelectMany((item, i) => Rows(string.Format("{0}[{1}]", name, i), item));

            var properties = value?.GetType().GetProperties() ?? new PropertyInfo[0];
            if (properties.Length > 0 && value.ToString() == value.GetType().ToString())
                return properties.SelectMany(p => Rows(name.Length == 0 ? p.Name : name + "." + p.Name, p.GetValue(value)));

            return new[] { new KeyValuePair<string, string>(name, value?.ToString()) };
        }
    }
}
