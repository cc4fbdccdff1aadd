using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using OBNELIN.SPICE3.ClientLib;

namespace SPICE3Config
{
  public partial class AboutDialog
    : Window
  {
    #region c'tor
    public AboutDialog()
    {
      Owner = Application.Current.MainWindow;

      InitializeComponent();

      Assembly thisAssembly = Assembly.GetEntryAssembly();

      AssemblyProductAttribute prodAttr = thisAssembly.GetCustomAttribute(typeof(AssemblyProductAttribute)) as AssemblyProductAttribute;
      lblProductName.Content = prodAttr != null ? prodAttr.Product : "Unknown Product";

      lblProductVersion.Content = thisAssembly.GetName().Version.ToString();

      AssemblyCompanyAttribute compAttr = thisAssembly.GetCustomAttribute(typeof(AssemblyCompanyAttribute)) as AssemblyCompanyAttribute;
      AssemblyCopyrightAttribute copyAttr = thisAssembly.GetCustomAttribute(typeof(AssemblyCopyrightAttribute)) as AssemblyCopyrightAttribute;
      lblCopyright.Content = string.Format("{0} {1}", copyAttr != null ? copyAttr.Copyright : "Unknown Copyright", compAttr != null ? compAttr.Company : "Unknown Company");

      thisAssembly = typeof(ClientAPI).Assembly;
      prodAttr = thisAssembly.GetCustomAttribute(typeof(AssemblyProductAttribute)) as AssemblyProductAttribute;
      pnlProductDetails.Children.Add(new Label() { Content = prodAttr != null ? prodAttr.Product : "Unknown Product" });
      pnlProductDetails.Children.Add(new Label() { Content = thisAssembly.GetName().Version.ToString() });
      AssemblyInformationalVersionAttribute infoAttr = thisAssembly.GetCustomAttribute(typeof(AssemblyInformationalVersionAttribute)) as AssemblyInformationalVersionAttribute;
      pnlProductDetails.Children.Add(new Label() { Content = infoAttr != null ? infoAttr.InformationalVersion : "Unknown Version" });

      // Reads lblProductName after it was set above, so a missing product attribute gives the
      // title "About Unknown Product".
      Title = string.Format("About {0}", lblProductName.Content);
    }
    #endregion c'tor

    #region UI-Events
    private void btnCopyInfo_Click(object sender, RoutedEventArgs e)
    {
      Clipboard.SetText(string.Join<object>("\n", pnlProductDetails.Children.OfType<Label>().Select(n => n.Content)));
    }
    #endregion UI-Events
  }
}
