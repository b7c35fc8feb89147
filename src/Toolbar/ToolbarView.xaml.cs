/*
 * Code-behind for the toolbar control; it only loads the XAML layout.
 */
using System.Windows.Controls;

namespace LiveView.Logic.Toolbar
{
	public partial class ToolbarView : UserControl
	{
		public ToolbarView()
		{
			InitializeComponent();
		}
	}
}
