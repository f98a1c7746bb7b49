/*
 * Builds the whole main window in code and then looks up the controls that the rest of the class
 * uses. BuildWindowContent makes a name scope, brushes and small local factories, then sets the
 * window size, styles, menu bar, toolbar, status bar, folder tree, message list, reader pane and
 * attachment bar, and docks them into one layout. Controls bind by path to the window's
 * DataContext and send clicks to handler methods on the window. InitializeComponent runs the
 * builder and then finds the named controls in the scope to fill its fields, so every name it asks
 * for must have been registered during the build. RootObjectServices hands the window to the
 * item-template builders as the root object.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Caldabex.App.ViewModels;
using StringTable = Resources.StringTable;

namespace Caldabex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs once per window. Each Named call registers its control in the local scope, which is
    /// attached to the window at the end. Template builders get services, not the window.
    /// </summary>
    private static void BuildWindowContent(IServiceProvider services, MainWindow window)
    {
        // Collects every control passed to Named; attached to the window and completed only after
        // the whole tree is built.
        var names = new NameScope();

        // The colours are ARGB, with the alpha in the top byte. This one has alpha 0, so it is
        // fully transparent; the tool button style uses it to drop the button background.
        var clear = new ImmutableSolidColorBrush(0x00FFFFFF);
        var white = new ImmutableSolidColorBrush(0xFFFFFFFF);
        var black = new ImmutableSolidColorBrush(0xFF000000);
        var barBrush = new ImmutableSolidColorBrush(0xFFF0F0F0);
        var lineBrush = new ImmutableSolidColorBrush(0xFFA0A0A0);
        var splitterBrush = new ImmutableSolidColorBrush(0xFFD4D0C8);

        // Class and name strings come from the string table and must be the same object on both
        // sides: for example, messageListName names the list in Named and is also used by the list
        // item style selector, so the style reaches that list.
        string toolClass = StringTable.GetString319();
        string iconClass = StringTable.GetString320();
        string labelClass = StringTable.GetString321();
        string cellClass = StringTable.GetString322();
        string headerClass = StringTable.GetString323();
        string messageListName = StringTable.GetString296();

        // Sets Name and registers the element under the same string, so the Name selectors in
        // styles and NameScope.Find in InitializeComponent both reach it. Returns the element so
        // the call can wrap a constructor inline.
        T Named<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            names.Register(name, element);
            return element;
        }

        // Builds a plain menu item. A null click adds no handler. A gesture string is parsed into
        // a KeyGesture shown beside the header; InputGesture does not by itself register a key
        // binding. A string that does not parse throws while the window is being built.
        MenuItem Item(string header, EventHandler<RoutedEventArgs>? click, string? gesture = null)
        {
            var item = new MenuItem { Header = header };
            if (gesture != null)
                item.InputGesture = KeyGesture.Parse(gesture);
            if (click != null)
                item.Click += click;
            return item;
        }

        // Changes the given Binding in place before applying it. new Binding("Ascending") has
        // Default mode and becomes TwoWay. OneWay("SortByDate") keeps OneWay, so a radio item only
        // reflects the property, and the change comes from its click handler.
        MenuItem Toggle(string header, MenuItemToggleType type, Binding isChecked,
            EventHandler<RoutedEventArgs>? click = null)
        {
            var item = new MenuItem { Header = header, ToggleType = type };
            // A menu item's IsChecked binds one-way by default; the check boxes write the click back.
            if (isChecked.Mode == BindingMode.Default) isChecked.Mode = BindingMode.TwoWay;
            item.Bind(MenuItem.IsCheckedProperty, isChecked);
            if (click != null)
                item.Click += click;
            return item;
        }

        // Gives a one-way binding for the sort radio items, so Toggle leaves its mode alone.
        Binding OneWay(string path) => new Binding(path) { Mode = BindingMode.OneWay };

        // Small helper that adds a single style class, so the icon, label and header styles can
        // find the text blocks.
        TextBlock Label(string text, string className)
        {
            var block = new TextBlock { Text = text };
            block.Classes.Add(className);
            return block;
        }

        // Tool buttons stack an icon line over a label line. Both get classes that the descendant
        // selectors below style by size and centring, and the tip becomes the tooltip.
        Button ToolButton(string tip, string icon, string label, EventHandler<RoutedEventArgs> click)
        {
            var button = new Button();
            button.Classes.Add(toolClass);
            button.Click += click;
            ToolTip.SetTip(button, tip);
            button.Content = new StackPanel
            {
                Children = { Label(icon, iconClass), Label(label, labelClass) }
            };
            return button;
        }

        // One fixed status cell: a text block bound to path, with 8 px side margins and MinWidth
        // 70, inside a border that draws only a 1 px left line as a divider from the column before
        // it.
        Border StatusCell(int column, string path)
        {
            var text = new TextBlock { Margin = new Thickness(8, 2, 8, 2), MinWidth = 70 };
            text.Bind(TextBlock.TextProperty, new Binding(path));
            var cell = new Border
            {
                BorderBrush = lineBrush,
                BorderThickness = new Thickness(1, 0, 0, 0),
                Child = text,
            };
            Grid.SetColumn(cell, column);
            return cell;
        }

        // Header labels share headerClass, which the style below makes white with 4/2 margins.
        TextBlock HeaderCell(int column, string text)
        {
            var cell = Label(text, headerClass);
            Grid.SetColumn(cell, column);
            return cell;
        }

        // Takes an existing button so that the caller can first wrap it in Named; only the
        // content, compact padding, 12 pt font, click and an optional tooltip are set here.
        Button BarButton(Button button, string content, EventHandler<RoutedEventArgs> click, string? tip = null)
        {
            button.Content = content;
            button.Padding = new Thickness(8, 1, 8, 1);
            button.FontSize = 12;
            button.Click += click;
            if (tip != null)
                ToolTip.SetTip(button, tip);
            return button;
        }

        // Window
        window.Bind(TitleProperty, new Binding("WindowTitle"));
        // The title binding above and all later path bindings without a source resolve against the
        // window's DataContext. The 1180×780 size is only the start size, and the window cannot
        // shrink below 640×400.
        window.Width = 1180;
        window.Height = 780;
        window.MinWidth = 640;
        window.MinHeight = 400;

        // Styles
        window.Styles.Add(new Style(x => x.OfType<Button>().Class(toolClass))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, clear),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 2, 4, 2)),
                new Setter(Layoutable.MinWidthProperty, 50d),
                new Setter(InputElement.FocusableProperty, false),
            }
        });
        // Matches only icon-class text blocks inside a tool button, making them 19 pt, centred,
        // and in the font family named by the string table.
        window.Styles.Add(new Style(x => x.OfType<Button>().Class(toolClass).Descendant().OfType<TextBlock>().Class(iconClass))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 19d),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                new Setter(TextBlock.FontFamilyProperty, new FontFamily(StringTable.GetString93())),
            }
        });
        // Label lines under the icons are 11 pt and centred under the icon.
        window.Styles.Add(new Style(x => x.OfType<Button>().Class(toolClass).Descendant().OfType<TextBlock>().Class(labelClass))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
            }
        });
        // The Name selector matches because Named set the list's Name to messageListName. Rows
        // drop item padding and keep at least 20 px height.
        window.Styles.Add(new Style(x => x.OfType<ListBox>().Name(messageListName).Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MinHeightProperty, 20d),
            }
        });
        // A Binding inside a style setter is applied per TreeViewItem against that item's own
        // DataContext. Expanding or collapsing a node therefore writes back to the IsExpanded
        // property of its data, and setting that property expands or collapses the node.
        window.Styles.Add(new Style(x => x.OfType<TreeViewItem>())
        {
            Setters =
            {
                new Setter(TreeViewItem.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay }),
                new Setter(Layoutable.MinHeightProperty, 22d),
            }
        });
        // Any text block with cellClass is centred vertically and cut with an ellipsis instead of
        // wrapping, with 4 px side margins.
        window.Styles.Add(new Style(x => x.OfType<TextBlock>().Class(cellClass))
        {
            Setters =
            {
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
                new Setter(Layoutable.MarginProperty, new Thickness(4, 0, 4, 0)),
            }
        });
        // Header labels are white against the grey column header background.
        window.Styles.Add(new Style(x => x.OfType<TextBlock>().Class(headerClass))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, white),
                new Setter(Layoutable.MarginProperty, new Thickness(4, 2, 4, 2)),
            }
        });

        // Menu
        var menu = Named(new Menu(), StringTable.GetString287());
        // Docked first, so the menu takes the full width at the top of the window's DockPanel.
        DockPanel.SetDock(menu, Dock.Top);
        // First top-level menu. Async actions are started by lambdas that discard the returned
        // task, so the click handler returns at once while the work goes on.
        menu.Items.Add(new MenuItem
        {
            Header = StringTable.GetString81(),
            Items =
            {
                Item(StringTable.GetString324(), (_, _) => window.AddAccountAsync()),
                new Separator(),
                Item(StringTable.GetString325(), window.OnDeleteAccountClicked),
                Item(StringTable.GetString326(), window.OnAccountSettingsClicked),
                new Separator(),
                Item(StringTable.GetString327(), (_, _) => window.CreateFolderAsync()),
                Item(StringTable.GetString328(), (_, _) => window.RenameFolderAsync()),
                Item(StringTable.GetString329(), (_, _) => window.DeleteFolderAsync()),
                Item(StringTable.GetString330(), window.OnMarkAllReadClicked),
                Item(StringTable.GetString331(), (_, _) => window.ExportFolderAsync()),
                new Separator(),
                Item(StringTable.GetString332(), window.OnOpenInBrowserClicked),
                Item(StringTable.GetString333(), window.OnImport),
                Item(StringTable.GetString334(), window.OnCreateRule),
                new Separator(),
                Item(StringTable.GetString335(), window.OnReceiveAllClicked),
                Item(StringTable.GetString336(), window.OnCancelReceiveClicked),
                new Separator(),
                Item(StringTable.GetString337(), window.OnBackupClicked),
                Item(StringTable.GetString338(), window.OnRestoreClicked),
                Item(StringTable.GetString339(), window.OnOpenDataFolderClicked),
                new Separator(),
                Item(StringTable.GetString340(), window.OnExitClicked),
            }
        });
        // Second top-level menu; several entries share their handlers with the toolbar and context
        // menus further down.
        menu.Items.Add(new MenuItem
        {
            Header = StringTable.GetString341(),
            Items =
            {
                Item(StringTable.GetString342(), window.OnCheckNewMail),
                new Separator(),
                Item(StringTable.GetString343(), window.OnNewMessageClicked),
                Item(StringTable.GetString344(), window.OnReplyClicked),
                Item(StringTable.GetString345(), window.OnReplyAllClicked),
                Item(StringTable.GetString346(), window.OnForwardClicked),
                Item(StringTable.GetString347(), window.OnEditDraftClicked),
                Item(StringTable.GetString348(), window.OnCheckMail),
                new Separator(),
                Item(StringTable.GetString349(), window.OnMarkUnreadClicked),
                Item(StringTable.GetString350(), window.OnMarkReadClicked),
                Item(StringTable.GetString351(), (_, _) => window.DeleteAndOpenNextAsync()),
                new Separator(),
                Item(StringTable.GetString223(), window.OnDeleteThreadClicked),
                Item(StringTable.GetString226(), window.OnMarkThreadReadClicked),
            }
        });
        // The copy and select-all entries pass a third string as their shown gesture.
        menu.Items.Add(new MenuItem
        {
            Header = StringTable.GetString352(),
            Items =
            {
                Item(StringTable.GetString353(), (_, _) => window.CopySelectionAsync(), StringTable.GetString354()),
                Item(StringTable.GetString355(), (_, _) => window.CopyMessageAsync()),
                Item(StringTable.GetString356(), window.OnSelectAllRequested, StringTable.GetString357()),
            }
        });
        // Both entries also carry a gesture string.
        menu.Items.Add(new MenuItem
        {
            Header = StringTable.GetString358(),
            Items =
            {
                Item(StringTable.GetString359(), window.OnShowToolbarClicked, StringTable.GetString249()),
                Item(StringTable.GetString360(), window.OnClearSearchClicked, StringTable.GetString361()),
            }
        });
        // The first two check boxes bind two-way to the same properties that show or hide the
        // toolbar and status bar. The sort submenu groups four radio items plus an ascending check
        // box.
        menu.Items.Add(new MenuItem
        {
            Header = StringTable.GetString362(),
            Items =
            {
                Toggle(StringTable.GetString363(), MenuItemToggleType.CheckBox, new Binding("ShowToolbar")),
                Toggle(StringTable.GetString364(), MenuItemToggleType.CheckBox, new Binding("ShowStatusBar")),
                new Separator(),
                new MenuItem
                {
                    Header = StringTable.GetString365(),
                    Items =
                    {
                        Toggle(StringTable.GetString366(), MenuItemToggleType.Radio, OneWay("SortBySubject"), window.OnSortBySubjectClicked),
                        Toggle(StringTable.GetString367(), MenuItemToggleType.Radio, OneWay("SortByFrom"), window.OnSortByFromClicked),
                        Toggle(StringTable.GetString368(), MenuItemToggleType.Radio, OneWay("SortByDate"), window.OnSortByDateClicked),
                        Toggle(StringTable.GetString369(), MenuItemToggleType.Radio, OneWay("SortByThread"), window.OnSortByThreadClicked),
                        new Separator(),
                        Toggle(StringTable.GetString370(), MenuItemToggleType.CheckBox, new Binding("Ascending")),
                    }
                },
                Item(StringTable.GetString371(), window.OnFont),
                new Separator(),
                Item(StringTable.GetString372(), window.OnShowHeadersClicked),
                Item(StringTable.GetString373(), window.OnShowSourceClicked),
                Item(StringTable.GetString374(), window.OnToggleFocusClicked),
            }
        });
        // Mixes plain items with two two-way check boxes bound to ConfirmSend and ShowHtml.
        menu.Items.Add(new MenuItem
        {
            Header = StringTable.GetString375(),
            Items =
            {
                Item(StringTable.GetString376(), window.OnMigrationClicked),
                Toggle(StringTable.GetString377(), MenuItemToggleType.CheckBox, new Binding("ConfirmSend")),
                Item(StringTable.GetString378(), window.OnTemplatesClicked),
                Item(StringTable.GetString379(), window.OnDataFileInfo),
                Toggle(StringTable.GetString380(), MenuItemToggleType.CheckBox, new Binding("ShowHtml")),
                Item(StringTable.GetString381(), window.OnEditRules),
            }
        });
        // Last top-level menu; three plain items.
        menu.Items.Add(new MenuItem
        {
            Header = StringTable.GetString382(),
            Items =
            {
                Item(StringTable.GetString383(), window.OnHelpClicked),
                Item(StringTable.GetString384(), window.OnLicenseClicked),
                Item(StringTable.GetString385(), window.OnAboutClicked),
            }
        });

        // Toolbar
        var search = Named(new TextBox
        {
            Width = 230,
            Margin = new Thickness(6, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Watermark = StringTable.GetString386(),
        }, StringTable.GetString292());
        // Being the first child docked Right inside the toolbar's DockPanel, the search box keeps
        // the right edge, and the button row that follows fills what is left.
        DockPanel.SetDock(search, Dock.Right);
        // TextBox.Text binds two-way by default, so typing updates SearchText and changes to
        // SearchText show up in the box.
        search.Bind(TextBox.TextProperty, new Binding("SearchText"));
        // Key presses in the search box are handled on the window as well as by the text box
        // itself.
        search.KeyDown += window.OnSearchKeyDown;

        // Thin grey lines above and below separate the toolbar from the menu and the main area.
        var toolbar = new Border
        {
            Background = barBrush,
            BorderBrush = lineBrush,
            BorderThickness = new Thickness(0, 1, 0, 1),
        };
        DockPanel.SetDock(toolbar, Dock.Top);
        // When ShowToolbar is false the border is invisible and takes no space in the DockPanel,
        // so the main area grows to fill it.
        toolbar.Bind(IsVisibleProperty, new Binding("ShowToolbar"));
        // Seven tool buttons, each with a tooltip, an icon string and a label string from the
        // string table.
        toolbar.Child = new DockPanel
        {
            Children =
            {
                search,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(2, 1, 2, 1),
                    Children =
                    {
                        ToolButton(StringTable.GetString387(), StringTable.GetString388(), StringTable.GetString19(), window.OnCheckNewMail),
                        ToolButton(StringTable.GetString389(), StringTable.GetString390(), StringTable.GetString243(), window.OnReceiveAllClicked),
                        ToolButton(StringTable.GetString391(), StringTable.GetString392(), StringTable.GetString234(), window.OnNewMessageClicked),
                        ToolButton(StringTable.GetString393(), StringTable.GetString394(), StringTable.GetString236(), window.OnReplyClicked),
                        ToolButton(StringTable.GetString395(), StringTable.GetString396(), StringTable.GetString240(), window.OnForwardClicked),
                        ToolButton(StringTable.GetString397(), StringTable.GetString398(), StringTable.GetString399(), window.OnShowToolbarClicked),
                        ToolButton(StringTable.GetString400(), StringTable.GetString401(), StringTable.GetString115(), (_, _) => window.DeleteAndOpenNextAsync()),
                    }
                },
            }
        };

        // Status bar
        var statusText = new TextBlock
        {
            Margin = new Thickness(6, 2, 6, 2),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // Column 0 is the star column, so the status text takes whatever width the two fixed cells
        // leave.
        Grid.SetColumn(statusText, 0);
        statusText.Bind(TextBlock.TextProperty, new Binding("Status"));

        var statusBar = new Border
        {
            Background = barBrush,
            BorderBrush = lineBrush,
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        DockPanel.SetDock(statusBar, Dock.Bottom);
        statusBar.Bind(IsVisibleProperty, new Binding("ShowStatusBar"));
        // Each of the two Auto cells is at least 87 px wide (70 MinWidth + 8 + 8 margin + 1
        // border). In a 1180 px window the status text gets at most about 1006 px and is cut with
        // an ellipsis past that.
        statusBar.Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Children = { statusText, StatusCell(1, "TotalText"), StatusCell(2, "UnreadText") }
        };

        // Folder tree
        var folderTree = Named(new TreeView { Background = white }, StringTable.GetString294());
        // Column 0 of the main grid, 239 px wide at start.
        Grid.SetColumn(folderTree, 0);
        folderTree.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tree"));
        // TreeView.SelectedItem binds both ways by default, so clicking a node sets SelectedNode
        // and setting SelectedNode selects the node.
        folderTree.Bind(TreeView.SelectedItemProperty, new Binding("SelectedNode"));
        // The control is built without looking at the node; the node reaches it through the item's
        // DataContext, and node.Children gives the child items for each level.
        folderTree.ItemTemplate = new FuncTreeDataTemplate<FolderNode>(
            (node, _) => (Control)ItemTemplates.BuildFolderItem(services),
            node => node.Children);
        // Reuses the main menu's strings and handlers for folder actions, plus one extra entry
        // that starts EmptyFolderAsync.
        folderTree.ContextMenu = new ContextMenu
        {
            Items =
            {
                Item(StringTable.GetString342(), window.OnCheckNewMail),
                Item(StringTable.GetString343(), window.OnNewMessageClicked),
                new Separator(),
                Item(StringTable.GetString327(), (_, _) => window.CreateFolderAsync()),
                Item(StringTable.GetString328(), (_, _) => window.RenameFolderAsync()),
                Item(StringTable.GetString329(), (_, _) => window.DeleteFolderAsync()),
                Item(StringTable.GetString330(), window.OnMarkAllReadClicked),
                Item(StringTable.GetString331(), (_, _) => window.ExportFolderAsync()),
                new Separator(),
                Item(StringTable.GetString402(), (_, _) => window.EmptyFolderAsync()),
            }
        };

        // Column 1 is 4 px wide, so the splitter fills it and drags resize the tree and reader
        // columns.
        var folderSplitter = new GridSplitter
        {
            Background = splitterBrush,
            ResizeDirection = GridResizeDirection.Columns,
        };
        Grid.SetColumn(folderSplitter, 1);

        // Message list
        var columnHeader = new Border { Background = new ImmutableSolidColorBrush(0xFF808080) };
        // Docked at the top of the message pane, above the list that fills the rest.
        DockPanel.SetDock(columnHeader, Dock.Top);
        // The size header sits in the 72 px column and is right-aligned.
        var sizeHeader = HeaderCell(4, StringTable.GetString406());
        sizeHeader.HorizontalAlignment = HorizontalAlignment.Right;
        // Six columns: 40, star, 192, 126, 72 and 16 px. Header cells fill only columns 1 to 4, so
        // columns 0 and 5 have no header text.
        columnHeader.Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("40,*,192,126,72,16"),
            Children =
            {
                HeaderCell(1, StringTable.GetString403()),
                HeaderCell(2, StringTable.GetString404()),
                HeaderCell(3, StringTable.GetString405()),
                sizeHeader,
            }
        };

        var messageList = Named(new ListBox(), messageListName);
        messageList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Messages"));
        // Bound both ways to SelectedMessage like the tree; with Multiple mode several rows can be
        // selected while SelectedItem holds one of them.
        messageList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedMessage"));
        messageList.SelectionMode = SelectionMode.Multiple;
        messageList.Background = white;
        // Disabling horizontal scrolling limits rows to the list width, so star columns share that
        // width and long text is trimmed instead of scrolling.
        ScrollViewer.SetHorizontalScrollBarVisibility(messageList, ScrollBarVisibility.Disabled);
        // Double-clicks anywhere in the list go to OnDraftTapped on the window.
        messageList.DoubleTapped += window.OnDraftTapped;
        // Like the folder template, it ignores the row argument; each row control gets its
        // MessageRow through DataContext.
        messageList.ItemTemplate = new FuncDataTemplate<MessageRow>(
            (row, _) => (Control)ItemTemplates.BuildMessageRow(services));
        // Registered so the window can reach the menu as ListContextMenu. The Named item with no
        // click handler is reached later as MoveMenuItem.
        messageList.ContextMenu = Named(new ContextMenu
        {
            Items =
            {
                Item(StringTable.GetString349(), window.OnMarkUnreadClicked),
                Item(StringTable.GetString407(), window.OnMarkReadClicked),
                Item(StringTable.GetString351(), (_, _) => window.DeleteAndOpenNextAsync()),
                new Separator(),
                Item(StringTable.GetString344(), window.OnReplyClicked),
                Item(StringTable.GetString345(), window.OnReplyAllClicked),
                Item(StringTable.GetString408(), window.OnForwardClicked),
                new Separator(),
                Item(StringTable.GetString409(), (_, _) => window.ComposeToContactsAsync()),
                Item(StringTable.GetString410(), window.OnSaveContactClicked),
                new Separator(),
                Item(StringTable.GetString411(), window.OnSelectThreadClicked),
                Item(StringTable.GetString223(), window.OnDeleteThreadClicked),
                Item(StringTable.GetString412(), window.OnMarkThreadReadClicked),
                new Separator(),
                Named(new MenuItem { Header = StringTable.GetString413() }, StringTable.GetString298()),
                Item(StringTable.GetString414(), window.OnCreateRule),
                Item(StringTable.GetString374(), window.OnToggleFocusClicked),
            }
        }, StringTable.GetString297());

        // Row 0 of the reader grid holds the column header and the list.
        var messagePane = new DockPanel { Children = { columnHeader, messageList } };
        Grid.SetRow(messagePane, 0);

        // Row 1 is 4 px high, so this splitter moves the border between the list and the reader.
        var messageSplitter = new GridSplitter
        {
            Background = splitterBrush,
            ResizeDirection = GridResizeDirection.Rows,
        };
        Grid.SetRow(messageSplitter, 1);

        // View header
        var viewHeaderText = new SelectableTextBlock
        {
            Foreground = black,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // Selectable so header text can be copied; NoWrap with ellipsis keeps the header on one
        // line.
        viewHeaderText.Bind(TextBlock.TextProperty, new Binding("ViewHeader"));
        // MinHeight 24 keeps the header bar visible even when ViewHeader is empty.
        var viewHeader = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFC0C0C0),
            Padding = new Thickness(6, 3, 6, 3),
            MinHeight = 24,
            Child = viewHeaderText,
        };
        // Row 2 is Auto, so its height follows the one-line header.
        Grid.SetRow(viewHeader, 2);

        // Remote content bar
        var remoteBar = Named(new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFFFF8DC),
            BorderBrush = lineBrush,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(6, 2, 6, 2),
            IsVisible = false,
        }, StringTable.GetString299());
        // The bar starts hidden with no visibility binding, so only code that reaches it through
        // HtmlBar can show it.
        DockPanel.SetDock(remoteBar, Dock.Top);
        // The text block, the load button and the raw button are registered by name so the window
        // can change them; the last button is reachable only through its click handler.
        remoteBar.Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                Named(new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12 }, StringTable.GetString300()),
                BarButton(Named(new Button(), StringTable.GetString301()), StringTable.GetString415(), window.OnLoadRemoteClicked, StringTable.GetString416()),
                BarButton(Named(new Button(), StringTable.GetString302()), StringTable.GetString264(), window.OnToggleRawClicked),
                BarButton(new Button(), StringTable.GetString417(), window.OnOpenInBrowserClicked, StringTable.GetString418()),
            }
        };

        // Message body
        var bodyText = Named(new SelectableTextBlock
        {
            Margin = new Thickness(8, 6, 8, 6),
            Foreground = black,
            TextWrapping = TextWrapping.Wrap,
        }, StringTable.GetString306());
        // Double-clicks on the body text go to OnBodyTapped.
        bodyText.DoubleTapped += window.OnBodyTapped;
        // Its copy and select-all entries share strings with the Edit menu but show no gesture.
        bodyText.ContextMenu = new ContextMenu
        {
            Items =
            {
                Item(StringTable.GetString353(), (_, _) => window.CopySelectionAsync()),
                Item(StringTable.GetString356(), window.OnSelectAllRequested),
                new Separator(),
                Item(StringTable.GetString344(), window.OnReplyClicked),
                Item(StringTable.GetString408(), window.OnForwardClicked),
                new Separator(),
                Item(StringTable.GetString419(), (_, _) => window.CopyMessageAsync()),
                Item(StringTable.GetString334(), window.OnCreateRule),
                Item(StringTable.GetString420(), window.OnShowHeadersClicked),
                Item(StringTable.GetString374(), window.OnToggleFocusClicked),
            }
        };

        // Registered under the name that InitializeComponent stores as ReaderScroller. Focusable
        // lets the scroller take keyboard focus, and horizontal scrolling appears only when
        // content is wider than the pane.
        var bodyScroller = Named(new ScrollViewer
        {
            Background = white,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = true,
            Content = Named(new Panel { Children = { bodyText } }, StringTable.GetString305()),
        }, StringTable.GetString304());
        // The outer panel is reached as BodyHost; it holds the scroller as its only child.
        var bodyHost = Named(new Panel { Children = { bodyScroller } }, StringTable.GetString303());

        // The remote bar docks at the top when shown, and the body host fills the rest.
        var bodyPane = new DockPanel { Children = { remoteBar, bodyHost } };
        Grid.SetRow(bodyPane, 3);

        // Attachments
        var attachmentList = new ItemsControl
        {
            Margin = new Thickness(4, 2, 4, 2),
            ItemsPanel = new FuncTemplate<Panel?>(
                () => (Panel)ItemTemplates.BuildItemsPanel(services)),
            ItemTemplate = new FuncDataTemplate<AttachmentItem>(
                (item, _) => (Control)ItemTemplates.BuildAttachmentButton(services)),
        };
        // Builds one button per item through the shared item-template builders, laid out in the
        // panel made by BuildItemsPanel.
        attachmentList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Attachments"));

        // A 1 px top line divides the attachments from the body above.
        var attachmentBar = new Border
        {
            Background = barBrush,
            BorderBrush = lineBrush,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = attachmentList,
        };
        Grid.SetRow(attachmentBar, 4);
        // When HasAttachments is false the bar is hidden, so its Auto row takes no height and the
        // body row gets the space.
        attachmentBar.Bind(IsVisibleProperty, new Binding("HasAttachments"));

        // Main area
        var readerGrid = Named(new Grid
        {
            RowDefinitions = new RowDefinitions("286,4,Auto,*,Auto"),
            Children = { messagePane, messageSplitter, viewHeader, bodyPane, attachmentBar },
        }, StringTable.GetString295());
        // Rows 286, 4, Auto, star, Auto: the list keeps 286 px until the splitter moves, and the
        // body takes whatever the header and attachment bar leave.
        Grid.SetColumn(readerGrid, 2);

        // Columns 239, 4, star: at the starting width of 1180, the reader column gets 1180 − 239 −
        // 4 = 937 px.
        var mainGrid = Named(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("239,4,*"),
            Children = { folderTree, folderSplitter, readerGrid },
        }, StringTable.GetString293());

        // DockPanel docks children in order. The menu and toolbar stack at the top, the status bar
        // goes to the bottom, and the last child, mainGrid, fills the rest.
        window.Content = new DockPanel { Children = { menu, toolbar, statusBar, mainGrid } };

        // Attaching the scope to the window is what lets InitializeComponent get it back with
        // GetNameScope.
        NameScope.SetNameScope(window, names);
        // Marks the scope complete, so no further names can be registered after this point.
        names.Complete();
    }

    /// <summary>
    /// All fields are null until InitializeComponent fills them from the name scope.
    /// </summary>
    private ListBox MessageList = null!;
    private TreeView FolderTree = null!;
    private SelectableTextBlock BodyText = null!;
    /// <summary>
    /// Holds the body ScrollViewer.
    /// </summary>
    private ScrollViewer ReaderScroller = null!;
    /// <summary>
    /// Holds the outer grid with the folder tree, splitter and reader.
    /// </summary>
    private Grid RootGrid = null!;
    /// <summary>
    /// Holds the reader grid with the list, view header, body and attachment rows.
    /// </summary>
    private Grid ContentGrid = null!;
    private TextBox SearchBox = null!;
    /// <summary>
    /// Holds the remote bar button whose click goes to OnToggleRawClicked.
    /// </summary>
    private Button RawToggleButton = null!;
    private Button LoadRemoteButton = null!;
    /// <summary>
    /// Holds the text block inside the remote bar.
    /// </summary>
    private TextBlock HtmlBarText = null!;
    private Panel BodyHost = null!;
    /// <summary>
    /// Holds the remote content border, which starts hidden.
    /// </summary>
    private Border HtmlBar = null!;
    private ContextMenu ListContextMenu = null!;
    /// <summary>
    /// Holds the context menu entry that has no click handler of its own.
    /// </summary>
    private MenuItem MoveMenuItem = null!;

    // Builds the window and takes the named controls from its name scope, by the names they were
    // registered under.
    private void InitializeComponent()
    {
        BuildWindowContent(new RootObjectServices(this), this);
        var names = NameScope.GetNameScope(this)!;
        MessageList = names.Find<ListBox>(StringTable.GetString296())!;
        FolderTree = names.Find<TreeView>(StringTable.GetString294())!;
        BodyText = names.Find<SelectableTextBlock>(StringTable.GetString306())!;
        ReaderScroller = names.Find<ScrollViewer>(StringTable.GetString304())!;
        RootGrid = names.Find<Grid>(StringTable.GetString293())!;
        ContentGrid = names.Find<Grid>(StringTable.GetString295())!;
        SearchBox = names.Find<TextBox>(StringTable.GetString292())!;
        RawToggleButton = names.Find<Button>(StringTable.GetString302())!;
        LoadRemoteButton = names.Find<Button>(StringTable.GetString301())!;
        HtmlBarText = names.Find<TextBlock>(StringTable.GetString300())!;
        BodyHost = names.Find<Panel>(StringTable.GetString303())!;
        HtmlBar = names.Find<Border>(StringTable.GetString299())!;
        ListContextMenu = names.Find<ContextMenu>(StringTable.GetString297())!;
        MoveMenuItem = names.Find<MenuItem>(StringTable.GetString298())!;
    }

    /// <summary>The services the content factory reads: the window as the root object.</summary>
    private sealed class RootObjectServices(MainWindow window) : IServiceProvider, IRootObjectProvider
    {
        /// <summary>
        /// RootObject and IntermediateRootObject both return the window passed to the constructor.
        /// </summary>
        public object RootObject => window;
        public object IntermediateRootObject => window;
        /// <summary>
        /// Answers only for IRootObjectProvider, with itself; any other service type gets null.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    }
}
