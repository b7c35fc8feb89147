/*
 * Window for the series step; the code-behind only loads the XAML.
 */
using MahApps.Metro.Controls;


namespace LiveView.Logic.Dicom.Export.Series
{
	public partial class DicomExportSeriesWindow : MetroWindow
	{
		public DicomExportSeriesWindow()
		{
			InitializeComponent();
		}
	}
}
