// The windows name the namespace both as WpfStyleableWindow.StyleableWindow and, after
// "using WpfStyleableWindow;", as StyleableWindow: this alias lets the second form find it too.
global using StyleableWindow = WpfStyleableWindow.StyleableWindow;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace WpfStyleableWindow.StyleableWindow
{
    /// <summary>
    /// What a window binds to: its title (the windows bind Title to TitleName) and title bar colour.
    /// The flags say whether the window can be minimized, closed, maximized and resized, and whether
    /// it shows its title bar.
    /// </summary>
    public class WinBindingAttr : INotifyPropertyChanged
    {
        private string mTitleName = "";
        private Brush mTitleBackground = Brushes.White;
        private ScaleResize mScaleResize;

        public event PropertyChangedEventHandler PropertyChanged;

        public WinBindingAttr(Window window, bool canMinimize, bool canClose, bool canMaximize, bool canResize, bool showTitle)
        {
            mScaleResize = new ScaleResize(window);
            if (canResize)
            {
                window.ResizeMode = canMaximize ? ResizeMode.CanResize : ResizeMode.CanMinimize;
            }
            else
            {
                window.ResizeMode = canMinimize ? ResizeMode.CanMinimize : ResizeMode.NoResize;
            }
            if (!showTitle)
            {
                window.WindowStyle = WindowStyle.None;
            }
        }

        public string TitleName
        {
            get { return mTitleName; }
            set
            {
                mTitleName = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("TitleName"));
            }
        }

        public Brush TitleBackground
        {
            get { return mTitleBackground; }
        }

        public ScaleResize GetScaleResize()
        {
            return mScaleResize;
        }

        public void setTitleBKRgb(byte r, byte g, byte b)
        {
            mTitleBackground = new SolidColorBrush(Color.FromRgb(r, g, b));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("TitleBackground"));
        }
    }

    /// <summary>
    /// Scales the window's content panel with the window when the user resizes a window that does not
    /// size to its content.
    /// </summary>
    public class ScaleResize
    {
        private Size mFirstSize = Size.Empty;
        private FrameworkElement mControl;

        public ScaleResize(Window window)
        {
            window.SizeChanged += (sender, e) =>
            {
                if (mFirstSize.IsEmpty)
                {
                    mFirstSize = e.NewSize;
                }
                else if (mControl != null && window.SizeToContent == SizeToContent.Manual)
                {
                    mControl.LayoutTransform = new ScaleTransform(e.NewSize.Width / mFirstSize.Width, e.NewSize.Height / mFirstSize.Height);
                }
            };
        }

        public void setControl(FrameworkElement control)
        {
            mControl = control;
        }
    }

    /// <summary>
    /// Named by the windows' using static lines; holds nothing they call.
    /// </summary>
    public static class WindowsMagicPort
    {
    }
}
