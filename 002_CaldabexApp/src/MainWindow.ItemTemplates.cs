/*
 * Builds Avalonia controls in code for list item templates: a folder entry with an icon and label,
 * a message row laid out in a five-column grid, and a wrap panel for arranging items. Every value
 * is supplied by a binding by property name against the item's DataContext, so the names must
 * match properties on the bound item.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using Resources;

namespace Caldabex.App;

public partial class MainWindow : Window
{
    private partial class ItemTemplates
    {
        /// <summary>
        /// Lays out a 16x16 icon with a 4-pixel gap on its right, followed by the label. Icon,
        /// Label and Weight are looked up on each item by name.
        /// </summary>
        public static object BuildFolderItem(IServiceProvider services)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };

            var icon = new Image
            {
                Width = 16,
                Height = 16,
                Margin = new Thickness(0, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            icon.Bind(Image.SourceProperty, new Binding("Icon"));
            panel.Children.Add(icon);

            var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.Bind(TextBlock.FontWeightProperty, new Binding("Weight"));
            panel.Children.Add(label);

            return panel;
        }

        public static object BuildMessageRow(IServiceProvider services)
        {
            // The first column is a fixed 40 for marks, the star column gives the subject all
            // leftover width, and sender, date and size get fixed 192, 126 and 72. The fixed
            // height keeps every row the same size.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("40,*,192,126,72"),
                Height = 20
            };

            var marks = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(3, 0, 0, 0)
            };
            Grid.SetColumn(marks, 0);
            grid.Children.Add(marks);

            // The fixed width of 16 keeps the attachment mark in the same position whether
            // UnreadMark has text or not.
            var unreadMark = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFFE00000),
                Width = 16,
                VerticalAlignment = VerticalAlignment.Center
            };
            unreadMark.Bind(TextBlock.TextProperty, new Binding("UnreadMark"));
            marks.Children.Add(unreadMark);

            var attachMark = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            attachMark.Bind(TextBlock.TextProperty, new Binding("Attach"));
            marks.Children.Add(attachMark);

            var subject = new TextBlock { Padding = new Thickness(4, 0, 4, 0) };
            Grid.SetColumn(subject, 1);
            // All four text cells add the same style class taken from the string table.
            subject.Classes.Add(StringTable.GetString322());
            subject.Bind(TextBlock.TextProperty, new Binding("Subject"));
            // Margin is bound to Indent, so each item supplies its own Thickness offset, applied
            // outside the fixed padding.
            subject.Bind(Layoutable.MarginProperty, new Binding("Indent"));
            grid.Children.Add(subject);

            var who = new TextBlock();
            Grid.SetColumn(who, 2);
            who.Classes.Add(StringTable.GetString322());
            who.Bind(TextBlock.TextProperty, new Binding("Who"));
            grid.Children.Add(who);

            var date = new TextBlock();
            Grid.SetColumn(date, 3);
            date.Classes.Add(StringTable.GetString322());
            date.Bind(TextBlock.TextProperty, new Binding("DateText"));
            grid.Children.Add(date);

            // Right alignment lines sizes up at the right edge of their 72-pixel column.
            var size = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(size, 4);
            size.Classes.Add(StringTable.GetString322());
            size.Bind(TextBlock.TextProperty, new Binding("Bytes"));
            grid.Children.Add(size);

            return grid;
        }

        public static object BuildItemsPanel(IServiceProvider services)
        {
            // Items flow along a row and wrap to the next line instead of forming a single stack.
            return new WrapPanel();
        }
    }
}
