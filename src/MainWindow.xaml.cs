/*
 * Creates the main window, gives it a view model whose IsHormEnabledVisible comes from the
 * enableHorm argument, and lets the user drag the window with the left mouse button.
 */
using UwfChangeTool.ViewModels;
using System.Windows;
using System.IO.Pipes;
using UwfChangeTool.Services;
using UwfChangeTool.Interfaces;
using System.Windows.Input;

namespace UwfChangeTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow(bool enableHorm)
        {
            InitializeComponent();            
            
            MainWindowViewModel viewModel = new MainWindowViewModel
            {
                IsHormEnabledVisible = enableHorm
            };
            DataContext = viewModel;
        }
        #region 視窗控制牌

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so it is only called while the press
            // is still active.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }
        #endregion
    }
}
