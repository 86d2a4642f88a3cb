using System.Windows;

namespace NorneNia
{
    /// <summary>
    /// The modal busy window shown while the server is asked; its caller closes it.
    /// </summary>
    public partial class wait_circle : Window
    {
        public wait_circle()
        {
            InitializeComponent();
        }
    }
}
