/*
 * Displays the license text, taken from the config when it has non-whitespace content and from the
 * built-in default otherwise, and keeps Next usable only while the agreement box is checked.
 */
using System.Windows;
using System.Windows.Controls;

namespace AIAssistantSetup.Pages;

public partial class LicensePage : Page
{
    private const string DefaultLicenseText =
        "本软件由 AI Assistant 开发并提供。\n\n" +
        "使用本软件即表示您同意遵守以下条款：\n" +
        "1. 禁止对本软件进行逆向工程、反编译或反汇编。\n" +
        "2. 禁止将本软件用于任何违法用途。\n" +
        "3. 本软件按\"原样\"提供，不附带任何明示或暗示的保证。\n" +
        "4. 对于因使用本软件而造成的任何损失，开发者不承担责任。\n\n" +
        "Copyright © 2024 AI Assistant. All rights reserved.";

    public LicensePage()
    {
        InitializeComponent();
        var config = (System.Windows.Application.Current as App)!.Config;
        LicenseTextBlock.Text = string.IsNullOrWhiteSpace(config.LicenseText)
            ? DefaultLicenseText
            : config.LicenseText;
    }

    private void AgreeCheck_Changed(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so comparing it to true treats both unchecked and
        // indeterminate states as not agreed.
        NextButton.IsEnabled = AgreeCheck.IsChecked == true;
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        NavigationService.Navigate(new DirectoryPage());
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        NavigationService.GoBack();
    }
}
