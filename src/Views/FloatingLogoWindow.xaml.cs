using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace IxroVex.Views
{
    public partial class FloatingLogoWindow : Window
    {
        private Point _lastScreenPos;
        private Point _pressScreenPos;
        private bool _hasMoved;

        public event EventHandler RestoreRequested;

        public FloatingLogoWindow()
        {
            InitializeComponent();
            Loaded += FloatingLogoWindow_Loaded;
        }

        /// <summary>
        /// A missing or unreadable logo leaves the image empty instead of failing the load.
        /// </summary>
        private void FloatingLogoWindow_Loaded(object sender, RoutedEventArgs e)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "sxlogo.png");
            if (!File.Exists(path))
                return;

            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                bmp.EndInit();
                ImgLogo.Source = bmp;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Docks the logo 16 px from the right edge of the work area, vertically centred; the work
        /// area excludes the taskbar.
        /// </summary>
        public void PositionAtRightCenter()
        {
            Rect area = SystemParameters.WorkArea;
            Left = area.Right - Width - 16;
            Top = area.Top + (area.Height - Height) / 2;
        }

        /// <summary>
        /// Capturing the mouse keeps move and up events coming to this border even when a fast drag
        /// leaves the 64 px window.
        /// </summary>
        private void RootBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _hasMoved = false;
            Point pos = e.GetPosition(RootBorder);
            _lastScreenPos = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice.Transform(RootBorder.PointToScreen(pos));
            _pressScreenPos = _lastScreenPos;
            RootBorder.CaptureMouse();
        }

        private void RootBorder_MouseMove(object sender, MouseEventArgs e)
        {
            if (!RootBorder.IsMouseCaptured || e.LeftButton != MouseButtonState.Pressed)
                return;

            // Positions are compared in screen coordinates because the window itself moves;
            // element-relative points would shift with every step of the drag. PointToScreen gives
            // device pixels, so they are turned into the DIPs that Left and Top use.
            Point current = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice.Transform(RootBorder.PointToScreen(e.GetPosition(RootBorder)));
            double dx = current.X - _lastScreenPos.X;
            double dy = current.Y - _lastScreenPos.Y;
            // A movement of 2 px or more from the press point on either axis marks the press as a
            // drag, so a slightly shaky click still restores the main window.
            if (Math.Abs(current.X - _pressScreenPos.X) >= 2 || Math.Abs(current.Y - _pressScreenPos.Y) >= 2)
                _hasMoved = true;

            Left += dx;
            Top += dy;
            _lastScreenPos = current;
        }

        private void RootBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (RootBorder.IsMouseCaptured)
                RootBorder.ReleaseMouseCapture();

            // Only a press that never became a drag counts as a click.
            if (!_hasMoved)
                RestoreRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
