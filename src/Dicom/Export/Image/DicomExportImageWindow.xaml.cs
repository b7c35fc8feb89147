/*
 * Code-behind for the Metro window of the image export step; it only loads its XAML.
 */
using MahApps.Metro.Controls;

namespace LiveView.Logic.Dicom.Export.Image
{
    /// <summary>
    ///     Interaction logic for DicomExportImageWindow.xaml
    /// </summary>
    public partial class DicomExportImageWindow : MetroWindow
    {
        public DicomExportImageWindow()
        {
            InitializeComponent();
        }
    }
}
