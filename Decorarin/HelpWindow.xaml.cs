/*
 * Help window that shows the product version of the running assembly and, when its link text is
 * clicked, opens a web page and then closes itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Reflection;
using System.Diagnostics;


namespace Decorarin
{
    /// <summary>
    /// HelpWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class HelpWindow : Window
    {
		public HelpWindow()
        {
            InitializeComponent();
            // The version is read from the assembly file's version resource.
            FileVersionInfo version_info = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            labelVersion.Content = "ver " + version_info.ProductVersion;
        }

        private void textBlockLink_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start("http://decorarin.example/");
            // Closes only after Process.Start returns.
            this.Close();
        }
    }
}
