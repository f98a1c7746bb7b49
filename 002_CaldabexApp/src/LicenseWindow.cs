/*
 * Builds a fixed-width, non-resizable dialog that shows the license summary from the main view
 * model, takes a license key to register, and looks up a sales link to open in the browser.
 * Registration goes through vm.License.RegisterAsync, and on success the bold summary is rebuilt
 * from vm.LicenseSummary. The local ShowStatus function reports every outcome on one shared result
 * line.
 */
using AccountForms;
using Avalonia.Controls;
using Caldabex.Core;
using Resources;

namespace Caldabex.App;

/// <summary>Shows the license state, activates a license key and opens the sales page.</summary>
public sealed class LicenseWindow : Window
{
    public LicenseWindow(ViewModels.MainViewModel vm)
    {
        Title = StringTable.GetString133();
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var summary = new TextBlock { Text = vm.LicenseSummary(), FontWeight = Avalonia.Media.FontWeight.Bold, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        // The key box starts with the stored key only when a license is already active; otherwise
        // it gets the string table default.
        var keyBox = new TextBox { Watermark = StringTable.GetString134(), Text = vm.License.IsLicensed ? vm.License.LicenseKey : StringTable.GetString24() };
        var resultText = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var registerButton = ControlFactory.CreateButton(StringTable.GetString135(), isDefault: true);
        var buyButton = ControlFactory.CreateButton(StringTable.GetString136());
        var closeButton = ControlFactory.CreateButton(StringTable.GetString116(), isCancel: true);
        var actions = new DockPanel { Margin = new Avalonia.Thickness(0, 12, 0, 0) };
        // The confirm stack is docked right and added first, so the buy stack, added last, fills
        // the remaining left-hand space of the DockPanel.
        var confirmButtons = ControlFactory.CreateStack(registerButton, closeButton);
        DockPanel.SetDock(confirmButtons, Avalonia.Controls.Dock.Right);
        actions.Children.Add(confirmButtons);
        actions.Children.Add(ControlFactory.CreateStack(buyButton));

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(18),
            Spacing = 8,
            Children =
            {
                summary,
                ControlFactory.CreateFormGrid(new (string, Control)[] { (StringTable.GetString137(), keyBox) }),
                ControlFactory.CreateCaption(StringTable.GetString138() + Licensing.TrialDays + StringTable.GetString139()),
                resultText,
                actions,
            },
        };

        // The button is disabled for the whole await so a second registration cannot start, and
        // the finally block re-enables it after either outcome; only an InvalidOperationException
        // is turned into a red status message.
        registerButton.Click += async (_, _) =>
        {
            registerButton.IsEnabled = false;
            ShowStatus(StringTable.GetString735());
            try
            {
                await vm.License.RegisterAsync(keyBox.Text ?? StringTable.GetString24());
                summary.Text = vm.LicenseSummary();
                ShowStatus(StringTable.GetString736());
            }
            catch (InvalidOperationException e)
            {
                ShowStatus(e.Message, isError: true);
            }
            finally
            {
                registerButton.IsEnabled = true;
            }
        };
        // The button is re-enabled as soon as the lookup returns, and an empty URL counts as
        // failure, so it shows an error instead of opening the browser.
        buyButton.Click += async (_, _) =>
        {
            buyButton.IsEnabled = false;
            var url = await Licensing.GetSalesUrlAsync();
            buyButton.IsEnabled = true;
            if (url.Length == 0)
                ShowStatus(StringTable.GetString737(), isError: true);
            else
                ControlFactory.OpenInBrowser(url);
        };
        closeButton.Click += (_, _) => Close();
        Opened += (_, _) => keyBox.Focus();

        // Green text marks success and firebrick marks errors; each call replaces the previous
        // message.
        void ShowStatus(string text, bool isError = false)
        {
            resultText.Text = text;
            resultText.Foreground = isError ? Avalonia.Media.Brushes.Firebrick : Avalonia.Media.Brushes.DarkGreen;
        }
    }
}
