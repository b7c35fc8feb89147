/*
 * Window for the sending step; the code-behind only loads the XAML.
 */
using MahApps.Metro.Controls;


namespace LiveView.Logic.Dicom.Export.Sending
{
	public partial class DicomExportSendingWindow : MetroWindow
	{
		public DicomExportSendingWindow()
		{
			InitializeComponent();
		}
	}
}
