/*
 * Code-behind for an empty user control; construction only loads its markup.
 */
using System.Windows.Controls;

namespace LiveView.Logic.ImageAnalysis
{
    public partial class ImageAnalysisView : UserControl
    {
        public ImageAnalysisView()
        {
            InitializeComponent();
        }
    }
}
