using System.Windows;
using System.Windows.Controls;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3;

namespace SPICE3Config
{
    /// <summary>
    /// Виджет элемента конфигурации 1-и 2-х спец-функций узла ввода-вывода
    /// </summary>
    public partial class SfioControl : UserControl
    {
        /// <summary>
        /// Клиент SPICE3
        /// </summary>
        ClientAPI _Client;
        public ClientAPI Client
        {
            set
            {
                _Client = value;
                // Both editors share this panel's client, so assigning here is the only way they
                // receive a connection; the field and the editors are set together and stay in
                // step.
                sfioControl0.Client = value;
                sfioControl1.Client = value;
            }
            get { return _Client; }
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        public SfioControl()
        {
            // Must run before Client or Refresh is used, since both touch sfioControl0 and
            // sfioControl1, which exist only after the markup loads.
            InitializeComponent();
        }

        /// <summary>
        /// Обновление данных
        /// </summary>
        public void Refresh()
        {
            // Each editor reloads its own special function; the panel holds no data of its own to
            // refresh.
            sfioControl0.Refresh();
            sfioControl1.Refresh();
        }
    }
}
