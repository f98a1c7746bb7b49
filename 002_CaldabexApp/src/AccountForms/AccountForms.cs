/*
 * Builds the editable account-settings form and moves values between it and an Account.
 * ControlFactory supplies labelled two-column grids, buttons, selectors and a mapping between
 * retention days and combo indexes, and AccountEditorView assembles these into incoming and
 * outgoing sections. A caller creates the view, places the control from BuildLayout, calls
 * LoadAccount to fill the controls, and later calls ValidateAndApply, which copies the values back
 * and returns null or a message. Handlers on the protocol selector and the leave-on-server check
 * keep the retention controls' enabled state and the incoming port text in step with the chosen
 * protocol.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Caldabex.Core;
using Resources;

#pragma warning disable CS8632

namespace AccountForms;

/// <summary>
/// Small UI-kit helpers shared by the account dialogs: a uniform form
/// layout and a few common control factories.
/// </summary>
internal static class ControlFactory
{
    /// <summary>A left-aligned row label.</summary>
    public static TextBlock CreateTextBlock(string text)
    {
        TextBlock block = new() { Text = text };
        block.VerticalAlignment = VerticalAlignment.Center;
        // The right margin keeps the label from touching the input in the next grid column.
        block.Margin = new Thickness(0, 0, 8, 0);
        return block;
    }
    /// <summary>Small grey helper text under a widget.</summary>
    public static TextBlock CreateCaption(string text)
    {
        return new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Avalonia.Media.Brushes.DimGray, FontSize = 12 };
    }
    /// <summary>A section heading inside a dialog.</summary>
    public static TextBlock CreateHeading(string text)
    {
        TextBlock block = new() { Text = text, FontWeight = FontWeight.Bold };
        block.Margin = new Thickness(0, 10, 0, 2);
        return block;
    }
    /// <summary>A dialog button with default/cancel semantics.</summary>
    public static Button CreateButton(string text, bool isDefault = false, bool isCancel = false)
    {
        return new Button
        {
            Content = text,
            MinWidth = 96,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            IsDefault = isDefault,
            IsCancel = isCancel
        };
    }
    /// <summary>A two-column form grid from label/control rows.</summary>
    public static Grid CreateFormGrid(params (string Label, Control Input)[] rows)
    {
        Grid grid = new() { ColumnDefinitions = new ColumnDefinitions(StringTable.A()) };
        for (int i = 0; i < rows.Length; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            // Labels stay in column 0 because only the inputs get an explicit column, and every
            // row is sized Auto, so the grid grows with the number of rows passed.
            TextBlock label = CreateTextBlock(rows[i].Label);
            Grid.SetRow(label, i);
            // This replaces any margin the caller set on the input.
            rows[i].Input.Margin = new Thickness(0, 2);
            Grid.SetRow(rows[i].Input, i);
            Grid.SetColumn(rows[i].Input, 1);
            grid.Children.Add(label);
            grid.Children.Add(rows[i].Input);
        }
        return grid;
    }
    /// <summary>Transport-security selector.</summary>
    public static ComboBox CreateSecurityCombo()
    {
        // Callers cast the selected index to and from SecureMode, so the item order must follow
        // that enum's order.
        return new ComboBox
        {
            ItemsSource = new [] { StringTable.a(), StringTable.B(), StringTable.b(), StringTable.C() },
            SelectedIndex = 0,
            MinWidth = 120,
        };
    }
    /// <summary>Incoming-protocol selector.</summary>
    public static ComboBox CreateProtocolCombo()
    {
        // Index 1 is preselected, and the item order must follow IncomingProtocol because
        // LoadAccount and ValidateAndApply cast between index and enum.
        return new ComboBox
        {
            ItemsSource = new [] { StringTable.c(), StringTable.D(), StringTable.d() },
            SelectedIndex = 1,
            MinWidth = 120,
        };
    }
    /// <summary>Server retention selector.</summary>
    public static ComboBox CreateKeepDaysCombo()
    {
        return new ComboBox
        {
            ItemsSource = new [] { StringTable.E(), StringTable.e(), StringTable.F(), StringTable.f() },
            SelectedIndex = 0,
            MinWidth = 260,
        };
    }
    /// <summary>Maps the keep-days combo index to days.</summary>
    public static int GetRetentionDays(ComboBox combo)
    {
        // The clamp maps a missing selection (-1) to index 0, which is 0 days. Index 2 gives 30.
        return RetentionDays[System.Math.Clamp(combo.SelectedIndex, 0, RetentionDays.Length - 1)];
    }
    /// <summary>Maps days to the keep-days combo index.</summary>
    public static void SetRetentionDays(ComboBox combo, int days)
    {
        // A value not in the table makes IndexOf return -1, which becomes index 0. For example, 30
        // selects index 2, but 45 falls back to index 0.
        combo.SelectedIndex = System.Math.Max(0, System.Array.IndexOf(RetentionDays, days));
    }
    /// <summary>Opens a URL in the system browser.</summary>
    public static void OpenInBrowser(string url)
    {
        // With UseShellExecute the operating system opens the URL with its default handler. Only
        // Win32Exception and InvalidOperationException are swallowed, and any other exception
        // reaches the caller.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (System.Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
    }
    /// <summary>Horizontal row of controls.</summary>
    public static StackPanel CreateStack(params Control[] controls)
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        panel.Children.AddRange(controls);
        return panel;
    }
    /// <summary>
    /// The four entries pair with the four keep-days items by position, so adding an item to the
    /// combo needs a matching entry here.
    /// </summary>
    private static readonly int[] RetentionDays = { 0, 14, 30, 90 };
}

/// <summary>
/// The editable part of one account: the incoming server settings,
/// then the outgoing server settings.
/// </summary>
internal sealed class AccountEditorView
{
    /// <summary>
    /// The controls are public readonly so the hosting dialog can read or focus them without being
    /// able to replace them.
    /// </summary>
    public readonly ComboBox ProtocolBox = ControlFactory.CreateProtocolCombo();
    public readonly TextBox InHostBox = new() { Watermark = StringTable.G() };
    public readonly TextBox InPortBox = new() { Text = StringTable.g(), Width = 70 };
    public readonly ComboBox InSecurityBox = ControlFactory.CreateSecurityCombo();
    public readonly TextBox InUserBox = new() { Watermark = StringTable.H() };
    public readonly CheckBox LeaveOnServerCheck = new() { Content = StringTable.h(), IsChecked = true };
    public readonly ComboBox KeepDaysBox = ControlFactory.CreateKeepDaysCombo();
    // OUTGOING sheet
    public readonly TextBox SmtpHostBox = new() { Watermark = StringTable.G() };
    public readonly TextBox SmtpPortBox = new() { Text = StringTable.I(), Width = 70 };
    public readonly ComboBox SmtpSecurityBox = ControlFactory.CreateSecurityCombo();
    public readonly TextBox SmtpUserBox = new() { Watermark = StringTable.i() };
    public readonly TextBox SmtpPasswordBox = new() { PasswordChar = '●', Watermark = StringTable.i() };
    /// <summary>Builds and wires the controls once.</summary>
    public AccountEditorView()
    {
        // Selections made by the factories happen before these subscriptions, so no handler runs
        // here. The enabled state stays at the control defaults until LoadAccount or a user change
        // calls UpdateRetentionState.
        ProtocolBox.SelectionChanged += OnProtocolChanged;
        LeaveOnServerCheck.IsCheckedChanged += OnLeaveOnServerChanged;
        ToolTip.SetTip(KeepDaysBox, StringTable.J());
    }
    private void UpdateRetentionState()
    {
        // Only POP3 enables the leave-on-server option. The keep-days box also
        // requires the check to be ticked. A null (indeterminate) check counts as unticked.
        bool isPop3 = ProtocolBox.SelectedIndex == (int)IncomingProtocol.Pop3;
        LeaveOnServerCheck.IsEnabled = isPop3;
        KeepDaysBox.IsEnabled = isPop3 && (LeaveOnServerCheck.IsChecked ?? false);
    }
    /// <summary>Builds the form, optionally with the retention row.</summary>
    public Control BuildLayout(bool includeRetention = true)
    {
        StackPanel stack = new();
        stack.Children.Add(ControlFactory.CreateHeading(StringTable.j()));
        List<(string, Control)> incomingRows = new()
        {
            (StringTable.K(), ProtocolBox),
            (StringTable.k(), InHostBox),
            (StringTable.L(), ControlFactory.CreateStack(InPortBox, InSecurityBox)),
            (StringTable.l(), InUserBox),
            (StringTable.M(), LeaveOnServerCheck),
        };
        if (includeRetention)
            incomingRows.Add((StringTable.M(), KeepDaysBox));
        stack.Children.Add(ControlFactory.CreateFormGrid(incomingRows.ToArray()));
        stack.Children.Add(ControlFactory.CreateHeading(StringTable.m()));
        stack.Children.Add(ControlFactory.CreateFormGrid(
            (StringTable.k(), SmtpHostBox),
            (StringTable.L(), ControlFactory.CreateStack(SmtpPortBox, SmtpSecurityBox)),
            (StringTable.l(), SmtpUserBox),
            (StringTable.N(), SmtpPasswordBox)));
        return stack;
    }
    /// <summary>Loads account values onto the controls.</summary>
    public void LoadAccount(Account account)
    {
        // Setting the protocol first can fire OnProtocolChanged and rewrite the port box. The
        // account's port is written afterwards, so it wins.
        ProtocolBox.SelectedIndex = (int)account.Protocol;
        InHostBox.Text = account.InHost;
        InPortBox.Text = account.InPort.ToString();
        InSecurityBox.SelectedIndex = (int)account.InSecurity;
        InUserBox.Text = account.InUser;
        LeaveOnServerCheck.IsChecked = account.LeaveOnServer;
        ControlFactory.SetRetentionDays(KeepDaysBox, account.ServerKeepDays);
        // This is called explicitly because the handlers fire only when a value actually changes.
        // If the protocol and check already match the account, no event would refresh the enabled
        // state.
        UpdateRetentionState();
        SmtpHostBox.Text = account.SmtpHost;
        SmtpPortBox.Text = account.SmtpPort.ToString();
        SmtpSecurityBox.SelectedIndex = (int)account.SmtpSecurity;
        SmtpUserBox.Text = account.SmtpUser;
        SmtpPasswordBox.Text = account.SmtpPassword;
    }
    /// <summary>Validates and writes the controls back to the account.</summary>
    public string? ValidateAndApply(Account account)
    {
        // Every field except the two ports is written before any check. A returned message
        // therefore leaves the account holding the form's other values. Math.Max turns a missing
        // selection (-1) into the first enum value.
        account.Protocol = (IncomingProtocol)System.Math.Max(0, ProtocolBox.SelectedIndex);
        account.InHost = (InHostBox.Text ?? StringTable.M()).Trim();
        account.InSecurity = (SecureMode)System.Math.Max(0, InSecurityBox.SelectedIndex);
        account.InUser = (InUserBox.Text ?? StringTable.M()).Trim();
        account.LeaveOnServer = LeaveOnServerCheck.IsChecked ?? false;
        account.ServerKeepDays = ControlFactory.GetRetentionDays(KeepDaysBox);
        account.SmtpHost = (SmtpHostBox.Text ?? StringTable.M()).Trim();
        account.SmtpSecurity = (SecureMode)System.Math.Max(0, SmtpSecurityBox.SelectedIndex);
        account.SmtpUser = (SmtpUserBox.Text ?? StringTable.M()).Trim();
        account.SmtpPassword = SmtpPasswordBox.Text ?? StringTable.M();
        // Host and port are required only when an incoming protocol is chosen. With None, whatever
        // incoming host and user are present are stored unchecked.
        if (account.Protocol != IncomingProtocol.None)
        {
            if (account.InHost.Length == 0)
                return StringTable.n();
            // A port is accepted only if it parses and lies between 1 and 65535. For example, "0",
            // "65536" and "abc" each return the incoming-port message, leaving InPort unchanged.
            if (!int.TryParse(InPortBox.Text, out int port) || port < 1 || port > 65535)
                return StringTable.O();
            account.InPort = port;
            if (account.InUser.Length == 0)
                account.InUser = account.Email; // common case: login is the address
        }
        // The SMTP port is validated and stored only when a host is given. An account with neither
        // an incoming protocol nor an SMTP host is rejected below.
        if (account.SmtpHost.Length > 0)
        {
            if (!int.TryParse(SmtpPortBox.Text, out int port) || port < 1 || port > 65535)
                return StringTable.o();
            account.SmtpPort = port;
        }
        else if (account.Protocol == IncomingProtocol.None)
        {
            return StringTable.P();
        }
        return null;
    }
    private void OnProtocolChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The port text is swapped only while it still holds one of the stock values for the other
        // protocol, so a port the user typed is left alone. The retention state is then refreshed
        // because only POP3 enables those controls.
        if (ProtocolBox.SelectedIndex == (int)IncomingProtocol.Imap && (InPortBox.Text == StringTable.g() || InPortBox.Text == StringTable.p()))
            InPortBox.Text = StringTable.Q();
        else if (ProtocolBox.SelectedIndex == (int)IncomingProtocol.Pop3 && (InPortBox.Text == StringTable.Q() || InPortBox.Text == StringTable.q()))
            InPortBox.Text = StringTable.g();
        UpdateRetentionState();
    }
    private void OnLeaveOnServerChanged(object? sender, RoutedEventArgs e)
    {
        UpdateRetentionState();
    }
}
