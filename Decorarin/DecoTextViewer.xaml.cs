/*
 * Code-behind for the viewer control; the constructor only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Decorarin
{
	/// <summary>
	/// DecoTextViewer.xaml の相互作用ロジック
	/// </summary>
	public partial class DecoTextViewer : UserControl
	{
		public DecoTextViewer()
		{
			InitializeComponent();
		}
	}
}
