using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;

namespace Caldabex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds an attachment's button by hand; the caller passes a service provider whose root
    /// object must be a MainWindow, or the cast throws.
    /// </summary>
    private partial class ItemTemplates
    {
        public static object BuildAttachmentButton(IServiceProvider serviceProvider)
        {
            var rootProvider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!;
            var owner = (MainWindow)rootProvider.RootObject;

            var button = new Button
            {
                Margin = new Thickness(2d, 2d, 2d, 2d),
                Padding = new Thickness(6d, 2d, 6d, 2d)
            };
            // Handler is taken from the root window, so clicks reach that window's attachment saving.
            button.Click += owner.OnSaveAttachmentClicked;
            ToolTip.SetTip(button, global::Resources.StringTable.GetString698());

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4d
            };
            button.Content = panel;

            var captionText = new TextBlock
            {
                Text = global::Resources.StringTable.GetSettingsCaption(),
                FontSize = 11d,
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(captionText);

            var valueText = new TextBlock();
            panel.Children.Add(valueText);
            // The binding has no source, so it resolves against the button's inherited
            // DataContext, the attachment item.
            valueText.Bind(TextBlock.TextProperty, new Binding("Name"));

            return button;
        }
    }
}
