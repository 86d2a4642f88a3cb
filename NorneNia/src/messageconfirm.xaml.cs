/*
 * Shows a message in a small dialog that closes when its Confirm button is clicked. The
 * constructor builds the XAML controls, sets up the styleable window binding object, loads a
 * language dictionary, and then fills in the button caption and message text.
 */
using WpfStyleableWindow;

namespace NorneNia
{
    using System.Windows;

    /// <summary>
    /// MessageConfirm.xaml 的互動邏輯
    /// </summary>
    public partial class MessageConfirm : Window
    {
        //--------------------------//
        private StyleableWindow.WinBindingAttr mBindingAttr;
        /// <summary>
        /// Keeps the text passed to the constructor; it is also shown in msgError.
        /// </summary>
        public string mErrorMsg = "";
        //--------------------------//

        public MessageConfirm(string errormsg)
        {
            this.InitializeComponent();
            this.initCustomAttr();
            // Runs before the caption lookup below, which reads the "confirm" key from this
            // window's resources.
            ValroTec.Util.MultiLang.SetLanguageDictionary(this, "en-Us");
            
            this.text_btnConfirm.Text = (string)this.Resources["confirm"];
            mErrorMsg = errormsg;
            this.msgError.Text = mErrorMsg;
        }

        /////////////////////////////////////////////////
        // Custom Attr

        private void initCustomAttr()
        {
            //Binding attribute value
            this.mBindingAttr = new StyleableWindow.WinBindingAttr(this, false, true, false, false, true);
            // Makes the binding object the source for the window's XAML bindings.
            this.DataContext = this.mBindingAttr;
            mBindingAttr.GetScaleResize().setControl(this.ResizePanel);
            mBindingAttr.TitleName = "Confirm";
            mBindingAttr.setTitleBKRgb(244, 244, 244);
        }

        /////////////////////////////////////////////////
        // Other

        /// <summary>
        /// Click Confirm button can close this window
        /// </summary>
        private void onConfirm(object sender, RoutedEventArgs e)
        {
            // Closes the window without setting DialogResult.
            this.Close();
        }

        /////////////////////////////////////////////////
    }
}
