/*
 * Defines the options and plan objects for a view-template cleanup, the static naming rules that
 * plan renames and duplicates, and a small WPF dialog kit for a Revit add-in. TemplateRules has no
 * state of its own; callers pass in the name or id sets it reads and, in UniqueName, changes.
 * ToolUi builds a ToolWindow, ties it to Revit's main window, fills it through Field and Action,
 * and shows it modally. Field and Action append in call order, so the order of calls sets the
 * layout and the button order. UpdateAvailable keeps a command enabled at all times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using Autodesk.Revit.UI;
using TextBox = System.Windows.Controls.TextBox;

namespace revit_mcp_plugin.BelviLin;

/// <summary>
/// All flags start false except Templates, which starts true.
/// </summary>
internal sealed class TemplateOptions
{
    public bool Lines { get; set; }
    public bool Text { get; set; }
    public bool Templates { get; set; } = true;
    public bool Merge { get; set; }
    public bool ArchiveInPlace { get; set; }
}

/// <summary>
/// The four get-only lists start empty and are never null, while the settable collections stay null
/// until a caller assigns them.
/// </summary>
internal sealed class TemplatePlan
{
    public string Document { get; set; }
    public string Units { get; set; }
    public TemplateOptions Options { get; set; }
    public List<long> Views { get; set; }
    public List<long> Levels { get; set; }
    public List<long> Templates { get; set; }
    public List<long> TitleTypes { get; set; }
    public HashSet<long> Protected { get; set; }
    public HashSet<long> InPlaceIds { get; set; }
    public List<string> InPlace { get; set; }
    public List<TemplateRename> Renames { get; } = new();
    public List<TemplateRename> Conflicts { get; } = new();
    public List<long> Duplicates { get; } = new();
    public List<string> SkippedComparisons { get; } = new();
}

/// <summary>
/// Id is the key that PlanNames sorts by and uses to tell holders of a name apart; a rename whose
/// Current equals its Proposed is skipped there.
/// </summary>
internal sealed class TemplateRename
{
    public string Kind { get; set; }
    public long Id { get; set; }
    public string Current { get; set; }
    public string Proposed { get; set; }
}

internal static class TemplateRules
{
    /// <summary>
    /// Lookups use the uppercased word, so "hvac" and "Hvac" both match the HVAC entry.
    /// </summary>
    private static readonly HashSet<string> Acronyms = new(
        "3D 2D HVAC MEP RCP CAD BIM IFC DWG PDF RGB AEC".Split(' '));

    /// <summary>
    /// Cleans the string, then rewrites each ASCII letter-digit run while keeping the punctuation
    /// between runs. For example, "  floor   plan 3d MM a101 " becomes "Floor Plan 3D mm A101":
    /// "3d" is uppercased as an acronym, "MM" is lowercased as a unit, and "a101" fits the code
    /// pattern.
    /// </summary>
    public static string TitleCase(string value)
    {
        // Trimming and collapsing runs of whitespace first means the result never has doubled or
        // edge spaces.
        var collapsed = Regex.Replace(value.Trim(), @"\s+", " ");
        return Regex.Replace(collapsed, @"[A-Za-z0-9]+", match =>
        {
            var text = match.Value;
            var lower = text.ToLowerInvariant();
            var upper = text.ToUpperInvariant();
            // Units are tested before acronyms and codes, so they stay lowercase whatever case
            // they came in.
            if (new[] { "mm", "cm", "ft", "pt" }
                .Contains(lower)) return lower;
            // The pattern takes one to three letters, then at least two digits, then an optional
            // letter, so "a101" and "ab12c" are uppercased but "abcd12" is not.
            if (Acronyms.Contains(upper) ||
                Regex.IsMatch(text, @"^[A-Za-z]{1,3}\d{2,}[A-Za-z]?$"))
                return upper;
            // Every match has at least one character, so the slices are always valid; a run that
            // starts with a digit, such as "12x", stays "12x".
            return upper[..1] + lower[1..];
        });
    }

    /// <summary>
    /// Walks renames in Id order so the outcome does not depend on input order, and accepts a
    /// rename only if no other id already holds its proposed name, ignoring case. Rejected items go
    /// to conflicts. For example, with 1 "a"→"b" and 2 "b"→"c", id 1 conflicts because "b" is still
    /// held by 2, while id 2 is accepted.
    /// </summary>
    public static List<TemplateRename> PlanNames(
        IEnumerable<TemplateRename> source, List<TemplateRename> conflicts)
    {
        var candidates = source.OrderBy(x => x.Id).ToList();
        // Maps each current name, case-insensitively, to the set of ids that bear it, so names
        // shared by several items are tracked together.
        var occupied = candidates
            .GroupBy(x => x.Current, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => new HashSet<long>(g.Select(x => x.Id)),
                StringComparer.OrdinalIgnoreCase);
        var accepted = new List<TemplateRename>();

        foreach (var item in candidates)
        {
            // This comparison is case-sensitive, so a case-only change such as "plan"→"Plan" still
            // goes on, and passes the next check because only its own id holds that name.
            if (item.Current == item.Proposed)
                continue;
            if (occupied.TryGetValue(item.Proposed, out var holders) &&
                holders.Any(id => id != item.Id))
            {
                conflicts.Add(item);
                continue;
            }
            // Also reached when the proposed name exists but is held only by this item's own id.
            if (!occupied.TryGetValue(item.Proposed, out holders))
                occupied[item.Proposed] = holders = new HashSet<long>();
            // Claiming the proposed name blocks later candidates from it. The old current name is
            // not released, so swaps and chains conflict.
            holders.Add(item.Id);
            accepted.Add(item);
        }
        return accepted;
    }

    /// <summary>
    /// Tries the desired name, then "desired (1)", "desired (2)" and so on, always suffixing the
    /// original name rather than the last attempt. The winner is added to occupied, so repeated
    /// calls give distinct names. With {"Plan", "Plan (1)"} the result is "Plan (2)"; case handling
    /// follows the set's own comparer.
    /// </summary>
    public static string UniqueName(string desired, HashSet<string> occupied)
    {
        var value = desired;
        for (var suffix = 1; !occupied.Add(value); suffix++)
            value = $"{desired} ({suffix})";
        return value;
    }

    /// <summary>
    /// From one group of equivalent ids, keeps the smallest referenced id, or the smallest id if
    /// none is referenced, and returns the rest that are unreferenced. With {7,3,5} and referenced
    /// {5,7}, 5 is kept and [3] is returned; with nothing referenced, 3 is kept and [5,7] returned.
    /// </summary>
    public static List<long> DuplicateIds(
        IEnumerable<long> equivalent, HashSet<long> referenced)
    {
        var ids = equivalent.OrderBy(x => x).ToList();
        if (ids.Count < 2)
            return new();
        // DefaultIfEmpty supplies the smallest id when nothing is referenced, so Min never runs on
        // an empty sequence.
        var keep = ids.Where(referenced.Contains).DefaultIfEmpty(ids[0]).Min();
        // Referenced ids are never returned, even when they are not the one kept.
        return ids.Where(id => id != keep && !referenced.Contains(id)).ToList();
    }
}

public static class ToolUi
{
    /// <summary>
    /// Setting the native owner lets CenterOwner center the dialog on Revit and keeps it above
    /// Revit's window.
    /// </summary>
    public static void Own(Window window, UIApplication app) =>
        new WindowInteropHelper(window).Owner = app.MainWindowHandle;

    public static void Info(UIApplication app, string title, string message)
    {
        var window = new ToolWindow(title, "Review the result before continuing.", 620, 480);
        Own(window, app);
        // A read-only TextBox rather than a TextBlock lets the user select and copy the message.
        window.Body.Children.Add(new TextBox
        {
            Text = message,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            BorderThickness = new Thickness(0),
            Background = window.Background
        });
        // Close is both default and cancel, so Enter and Esc both dismiss the dialog.
        window.Action("Close", () => window.Close(), accent: true, cancel: true);
        window.ShowDialog();
    }

    public static bool Confirm(
        UIApplication app, string title, string message, string action = "Continue")
    {
        var window = new ToolWindow(
            title, "Review the scope of this change.", 620, 440);
        Own(window, app);
        window.Body.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 21
        });
        // Esc or closing the window leaves DialogResult false or null, and both make Confirm
        // return false.
        window.Action("Cancel", () => window.DialogResult = false, cancel: true);
        window.Action(action, () => window.DialogResult = true, accent: true);
        return window.ShowDialog() == true;
    }

    public static List<T> Pick<T>(
        UIApplication app, string title, string instruction,
        IEnumerable<T> items, Func<T, string> label, bool multiple = false)
    {
        // Labels are computed once up front; a null label becomes an empty string so the search
        // filter never meets null.
        var options = items.Select(item => new PickOption<T>(item, label(item))).ToList();
        var window = new ToolWindow(title, instruction, 620, 520);
        Own(window, app);
        // The underscore sets the access key through the Label target; Field strips it from the
        // automation name.
        var search = window.Field("_Search", new TextBox());
        var list = window.Field("_Items", new ListBox
        {
            MinHeight = 160,
            MaxHeight = 280,
            SelectionMode = multiple ? SelectionMode.Extended : SelectionMode.Single,
            ItemsSource = options,
            DisplayMemberPath = nameof(PickOption<T>.Label)
        }, multiple ? "Use Ctrl or Shift to select several items." : null);
        // Filtering swaps in a new list of matches by case-insensitive substring, and empty search
        // text matches every option.
        search.TextChanged += (_, _) => list.ItemsSource = options.Where(
            option => option.Label.IndexOf(search.Text,
                StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        // Stays null on cancel or close, and Select never stores an empty list, so null is the
        // only "no choice" signal.
        List<T> result = null;
        window.Action("Cancel", () => window.DialogResult = false, cancel: true);
        window.Action("Select", () =>
        {
            // Returning without setting DialogResult keeps the dialog open for another try.
            if (list.SelectedItems.Count == 0)
            {
                window.Status.Text = "Select at least one item.";
                return;
            }
            result = list.SelectedItems.Cast<PickOption<T>>()
                .Select(option => option.Value).ToList();
            // Setting DialogResult on a modal window closes it and ends ShowDialog.
            window.DialogResult = true;
        }, accent: true);
        window.ShowDialog();
        return result;
    }

    /// <summary>
    /// DisplayMemberPath binds the list text to Label, while Value carries the original item back
    /// to the caller.
    /// </summary>
    private sealed class PickOption<T>
    {
        public T Value { get; }
        public string Label { get; }
        public PickOption(T value, string label) { Value = value; Label = label ?? ""; }
    }
}

public sealed class ToolWindow : Window
{
    public StackPanel Body { get; }
    public TextBlock Status { get; }
    private readonly WrapPanel actions;

    public ToolWindow(
        string title, string subtitle, double width = 620, double height = 520)
    {
        Title = $"{title} · BelviLin";
        Width = width;
        Height = height;
        MinWidth = 360;
        MinHeight = 300;
        // Caps the size at the work area less 40 pixels, but never below the minimums, so
        // MaxHeight and MaxWidth stay at or above MinHeight and MinWidth on small screens.
        MaxHeight = Math.Max(300, SystemParameters.WorkArea.Height - 40);
        MaxWidth = Math.Max(360, SystemParameters.WorkArea.Width - 40);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;
        Background = Brush("#F6F6F2");
        Foreground = Brush("#252722");
        // These implicit styles apply to every matching control in the window. The doubled braces
        // escape the interpolated string, so the XAML receives {TemplateBinding ...}.
        Resources = (ResourceDictionary)XamlReader.Parse($@"
<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
 <Style TargetType='Button'>
  <Setter Property='MinHeight' Value='36'/><Setter Property='MinWidth' Value='86'/><Setter Property='Padding' Value='16,8'/>
  <Setter Property='Margin' Value='6,0,0,0'/><Setter Property='Background' Value='White'/><Setter Property='Foreground' Value='#252722'/>
  <Setter Property='BorderBrush' Value='#DCDDD5'/><Setter Property='BorderThickness' Value='1'/>
  <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>
   <Border x:Name='Surface' Background='{{TemplateBinding Background}}' BorderBrush='{{TemplateBinding BorderBrush}}' BorderThickness='{{TemplateBinding BorderThickness}}' CornerRadius='5' Padding='{{TemplateBinding Padding}}'>
    <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center' RecognizesAccessKey='True'/>
   </Border>
   <ControlTemplate.Triggers>
    <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Surface' Property='Opacity' Value='0.85'/></Trigger>
    <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Surface' Property='BorderBrush' Value='#376647'/><Setter TargetName='Surface' Property='BorderThickness' Value='2'/></Trigger>
    <Trigger Property='IsEnabled' Value='False'><Setter TargetName='Surface' Property='Opacity' Value='0.45'/></Trigger>
   </ControlTemplate.Triggers>
  </ControlTemplate></Setter.Value></Setter>
 </Style>
 <Style TargetType='TextBox'><Setter Property='MinHeight' Value='34'/><Setter Property='Padding' Value='9,6'/><Setter Property='Background' Value='White'/><Setter Property='BorderBrush' Value='#DCDDD5'/><Setter Property='VerticalContentAlignment' Value='Center'/></Style>
 <Style TargetType='ComboBox'><Setter Property='MinHeight' Value='34'/><Setter Property='Padding' Value='8,5'/><Setter Property='VerticalContentAlignment' Value='Center'/><Setter Property='HorizontalContentAlignment' Value='Stretch'/></Style>
 <Style TargetType='DatePicker'><Setter Property='MinHeight' Value='34'/></Style>
 <Style TargetType='CheckBox'><Setter Property='Margin' Value='0,6,0,6'/><Setter Property='VerticalContentAlignment' Value='Center'/></Style>
 <Style TargetType='ListBox'><Setter Property='Background' Value='White'/><Setter Property='BorderBrush' Value='#DCDDD5'/><Setter Property='Padding' Value='4'/><Setter Property='ScrollViewer.HorizontalScrollBarVisibility' Value='Disabled'/></Style>
 <Style TargetType='ListBoxItem'><Setter Property='Padding' Value='8'/><Setter Property='HorizontalContentAlignment' Value='Stretch'/></Style>
 <Style TargetType='DataGrid'><Setter Property='Background' Value='White'/><Setter Property='BorderBrush' Value='#DCDDD5'/><Setter Property='RowHeight' Value='34'/><Setter Property='ColumnHeaderHeight' Value='36'/><Setter Property='GridLinesVisibility' Value='Horizontal'/><Setter Property='HorizontalGridLinesBrush' Value='#ECEDE7'/><Setter Property='AlternatingRowBackground' Value='#F8F9F5'/><Setter Property='CanUserAddRows' Value='False'/></Style>
</ResourceDictionary>");

        // The header docks top and the footer docks bottom; the ScrollViewer is added last, so it
        // fills the space left between them.
        var root = new DockPanel { Background = Background };
        var header = new StackPanel { Margin = new Thickness(24, 22, 24, 18) };
        header.Children.Add(new TextBlock
        {
            Text = "BELVILIN  /  TOOLS",
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("#686B63"),
            Margin = new Thickness(0, 0, 0, 12)
        });
        header.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 24,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        header.Children.Add(new TextBlock
        {
            Text = subtitle,
            Foreground = Brush("#686B63"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            LineHeight = 20
        });
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        Status = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(24, 10, 24, 0)
        };
        actions = new WrapPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(18, 12, 18, 18)
        };
        var footer = new StackPanel();
        footer.Children.Add(Status);
        footer.Children.Add(actions);
        var border = new Border
        {
            Child = footer,
            BorderBrush = Brush("#DCDDD5"),
            BorderThickness = new Thickness(0, 1, 0, 0)
        };
        DockPanel.SetDock(border, Dock.Bottom);
        root.Children.Add(border);

        // Only Body scrolls, so the header and buttons stay in view. Horizontal scrolling is off
        // so wrapped text takes the window width.
        Body = new StackPanel { Margin = new Thickness(24, 0, 24, 20) };
        root.Children.Add(new ScrollViewer
        {
            Content = Body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        Content = root;
        AutomationProperties.SetName(Status, "Tool status");
        // Once loaded, focus moves to the first focusable element, usually the first field added.
        Loaded += (_, _) => MoveFocus(
            new System.Windows.Input.TraversalRequest(
                System.Windows.Input.FocusNavigationDirection.First));
    }

    /// <summary>
    /// Adds a label, the control and an optional hint below the earlier fields, then returns the
    /// same control so callers can keep a reference.
    /// </summary>
    public T Field<T>(string label, T control, string hint = null)
        where T : FrameworkElement
    {
        Body.Children.Add(new Label
        {
            Content = label,
            Target = control,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 12, 0, 6),
            FontWeight = FontWeights.SemiBold
        });
        // Removing underscores stops screen readers from announcing the access-key marker.
        AutomationProperties.SetName(control, label.Replace("_", ""));
        Body.Children.Add(control);
        if (!string.IsNullOrEmpty(hint))
            Body.Children.Add(new TextBlock
            {
                Text = hint,
                Foreground = Brush("#686B63"),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                Margin = new Thickness(0, 5, 0, 0)
            });
        return control;
    }

    /// <summary>
    /// Buttons line up right-aligned in the order added. An accent button is the Enter default and
    /// a cancel button answers Esc.
    /// </summary>
    public Button Action(
        string label, Action action, bool accent = false, bool cancel = false)
    {
        var button = new Button { Content = label, IsCancel = cancel, IsDefault = accent };
        if (accent)
        {
            button.Background = Brush("#354C3B");
            button.Foreground = Brushes.White;
            button.BorderBrush = button.Background;
        }
        button.Click += (_, _) =>
        {
            // An exception from the action is shown in red in Status instead of escaping the click
            // handler, and the dialog stays open.
            try { action(); }
            catch (Exception e)
            {
                Status.Foreground = Brush("#9B3F2E");
                Status.Text = e.Message;
            }
        };
        actions.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Parses a "#RRGGBB" string; a malformed string throws from ColorConverter.
    /// </summary>
    private static SolidColorBrush Brush(string value) =>
        new((Color)ColorConverter.ConvertFromString(value));
}

public sealed class UpdateAvailable : IExternalCommandAvailability
{
    /// <summary>
    /// Returns true whatever the active document or selected categories are.
    /// </summary>
    public bool IsCommandAvailable(
        UIApplication app, Autodesk.Revit.DB.CategorySet categories) => true;
}
