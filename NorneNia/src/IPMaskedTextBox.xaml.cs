using System.Windows.Controls;

namespace NorneNia
{
    /// <summary>
    /// An IPv4 address typed in four boxes, firstBox to fourthBox.
    /// </summary>
    public partial class IPMaskedTextBox : UserControl
    {
        public IPMaskedTextBox()
        {
            InitializeComponent();
        }
    }
}
