/*
 * Code-behind for the Metro window of the patient export step; it only loads its XAML.
 */
using MahApps.Metro.Controls;

namespace LiveView.Logic.Dicom.Export.Patient
{
    /// <summary>
    ///     Interaction logic for DicomExportPatientWindow.xaml
    /// </summary>
    public partial class DicomExportPatientWindow : MetroWindow
    {
        public DicomExportPatientWindow()
        {
            InitializeComponent();
        }
    }
}
