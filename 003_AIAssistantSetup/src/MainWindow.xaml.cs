/*
 * Hosts the installer pages in a frame inside a window with its own title bar; pages switch
 * through NavigateTo, and the close button, which pages can disable, ends the process with exit
 * code 1 rather than just closing the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AIAssistantSetup.Pages;

namespace AIAssistantSetup;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => PageFrame.Navigate(new WelcomePage());
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Environment.Exit(1);

    public void SetCloseEnabled(bool enabled) => CloseButton.IsEnabled = enabled;

    public void NavigateTo(Page page) => PageFrame.Navigate(page);
}
