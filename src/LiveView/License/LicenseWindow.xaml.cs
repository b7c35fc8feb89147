/*
 * The licence window: lists the licences and offers to add a licence file. Its DataContext is a
 * LicenseViewModel.
 */
using MahApps.Metro.Controls;

namespace LiveView.License
{
    public partial class LicenseWindow : MetroWindow
    {
        public LicenseWindow()
        {
            InitializeComponent();
        }
    }
}
