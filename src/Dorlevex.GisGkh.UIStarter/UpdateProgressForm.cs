/*
 * Shows the update status label and progress bar created by InitializeComponent.
 */
using System.Windows.Forms;

namespace Dorlevex.GisGkh.UIStarter
{
    public partial class UpdateProgressForm : Form
    {
        public UpdateProgressForm()
        {
            InitializeComponent();
        }
    }
}
