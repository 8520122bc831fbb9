/*
 * Builds the Dimension Plan window as a two-column grid, with dimension settings on the left and
 * usage instructions with drawn diagrams on the right. The settings choose a dimension type, a
 * wall reference, two millimetre distances and a room-name switch, and picking a reference swaps
 * its hint and wall-section diagram. Review dimensions parses the distances, stores a
 * DimensionSettings in the window's Tag and sets DialogResult to true, so Tag holds settings only
 * after that button succeeds. The diagrams are vector drawings produced by Draw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace revit_mcp_plugin.BelviLin;

internal static class DimensionPlanDialog
{
    /// <summary>
    /// The selected index picks a hint and a WallDiagram mode and is cast straight to
    /// WallDimensionReference, so these four positions must stay in this order.
    /// </summary>
    internal static readonly string[] ReferenceNames = ["Wall centerline", "Center of core", "Faces of core", "Wall faces"];
    internal static ToolWindow Create(string viewName, IList<KeyValuePair<long, string>> types, long defaultTypeId)
    {
        var window = new ToolWindow("Dimension Plan", $"Set up automatic dimensions for {viewName}.", 900, 840) { MinWidth = 660 };
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.ColumnDefinitions.Add(new ColumnDefinition());
        var settings = new StackPanel { Margin = new Thickness(0, 0, 24, 0) };
        var explanation = new StackPanel { Margin = new Thickness(24, 0, 0, 0) };
        root.Children.Add(settings); Grid.SetColumn(explanation, 1); root.Children.Add(explanation); window.Body.Children.Add(root);
        // Checked after the grid is attached but before any control reads types; an empty list
        // throws instead of showing a dialog with nothing to pick.
        if (types == null || types.Count == 0) throw new ArgumentException("The project has no linear dimension types.");
        var labels = types.Select(t => t.Value).ToList();
        // Labels shared by two or more types; only these get the element id appended in the list.
        var duplicates = new HashSet<string>(labels.GroupBy(label => label).Where(group => group.Count() > 1).Select(group => group.Key));

        TextBox offset, spacing; CheckBox names; ComboBox dimensionType, reference; TextBlock referenceHint; Image section;
        // Adds a bold label and its control to the settings column; the label's Target lets the
        // underscore access key focus the control, and the automation name drops the underscore.
        T Field<T>(string label, T control, string hint = null) where T : FrameworkElement
        {
            settings.Children.Add(new Label { Content = label, Target = control, Padding = new Thickness(0), Margin = new Thickness(0, 12, 0, 6), FontWeight = System.Windows.FontWeights.SemiBold });
            AutomationProperties.SetName(control, label.Replace("_", ""));
            settings.Children.Add(control);
            if (hint != null) settings.Children.Add(Text(hint, 11));
            return control;
        }
        // Items keep the same order as types, so SelectedIndex maps straight back to types[i].Key.
        // Two types both labelled "Linear 2.5" with ids 101 and 205 show as "Linear 2.5 [101]" and
        // "Linear 2.5 [205]". When defaultTypeId is not in the list, FindIndex returns -1 and
        // Math.Max picks the first type.
        dimensionType = Field("Dimension _family / type", new ComboBox { ItemsSource = labels.Select((label, i) => duplicates.Contains(label) ? $"{label} [{types[i].Key}]" : label).ToList(), SelectedIndex = Math.Max(0, types.ToList().FindIndex(t => t.Key == defaultTypeId)), MaxDropDownHeight = 280 }, "Applies to room bands and overall dimensions.");
        // Index 3 is Wall faces, which matches the hint text set just below.
        reference = Field("_Dimension to", new ComboBox { ItemsSource = ReferenceNames, SelectedIndex = 3 });
        referenceHint = Text("Both finished faces of each wall.", 11);
        settings.Children.Add(referenceHint);
        section = new Image { Height = 85, Stretch = Stretch.Uniform, Margin = new Thickness(0, 10, 0, 0) };
        settings.Children.Add(section);
        void ShowReference()
        {
            // Same order as ReferenceNames: centerline, core center, core faces, wall faces.
            string[] hints = ["Middle of the complete wall thickness.", "Middle of the wall's core, excluding finish layers.", "Both boundaries of the wall's core.", "Both finished faces of each wall."];
            referenceHint.Text = hints[reference.SelectedIndex];
            section.Source = WallDiagram(reference.SelectedIndex);
            AutomationProperties.SetName(section, hints[reference.SelectedIndex] + " Diagram: light finish layers surround the darker core.");
        }
        reference.SelectionChanged += delegate { ShowReference(); };
        // Runs once now so the hint and diagram match the default selection before any change
        // event fires.
        ShowReference();
        offset = Field("_First dimension offset (mm)", new TextBox { Text = "1000" }, "Distance from the outer wall to the first dimension row.");
        // The example follows from the scale: 1300 / 100 = 13 mm on paper.
        spacing = Field("_Spacing between rows (mm)", new TextBox { Text = "1300" }, "Model millimetres. At 1:100, 1300 mm prints as 13 mm.");
        names = new CheckBox { Content = "Show _room names below dimensions", IsChecked = true, Margin = new Thickness(0, 18, 0, 4) };
        AutomationProperties.SetName(names, "Show room names below dimensions");
        settings.Children.Add(names);
        settings.Children.Add(Text("Uses placed rooms in the plan's phase. Existing room tags are unchanged.", 11));

        explanation.Children.Add(new TextBlock { Text = "How to use", FontWeight = System.Windows.FontWeights.SemiBold, FontSize = 17, Margin = new Thickness(0, 10, 0, 10) });
        explanation.Children.Add(Text("1. Open a Floor Plan, Area Plan, Reflected Ceiling Plan or Structural Plan. Choose a dimension type, wall reference, spacing and room-name option.", 12));
        explanation.Children.Add(Text("2. To limit the area, draw straight Detail Lines in the dimensionit line style. Join them into one closed loop.", 12));
        var diagram = new Image { Source = BoundaryDiagram(), Height = 158, Stretch = Stretch.Uniform, Margin = new Thickness(0, 8, 0, 2) };
        AutomationProperties.SetName(diagram, "A dashed dimensionit loop encloses the rooms and walls to include. A wall outside the loop is excluded. Dimensions are placed outside the building, not along the loop.");
        explanation.Children.Add(diagram);
        explanation.Children.Add(Text("The loop selects walls and rooms by their centers. It limits the scope; it does not set the dimension-row offset.", 11));
        explanation.Children.Add(Text("3. Select Review dimensions, check the scope, then Create dimensions.", 12));
        var setup = new StackPanel();
        setup.Children.Add(Text("Create the style once: Manage → Additional Settings → Line Styles → New. Enter dimensionit under Lines.", 12));
        setup.Children.Add(Text("Then use Annotate → Detail Line (DL), choose dimensionit in Line Style, and draw a closed rectangle or polygon. Return to Dimension Plan.", 12));
        setup.Children.Add(Text("Use Detail Lines, not Model Lines or Room Separation Lines. Keep one closed loop with no gaps or crossings.", 12));
        explanation.Children.Add(new Expander { Header = "Set up dimensionit lines", Content = setup, Margin = new Thickness(0, 10, 0, 4) });
        explanation.Children.Add(Text("Without a loop, uses the active view. Supports straight walls parallel to the view axes. Rerun after changing wall types or layers.", 11));

        // Cancel closes the window without setting Tag or DialogResult.
        window.Action("Cancel", window.Close, false, true);
        window.Action("Review dimensions", () =>
        {
            if (dimensionType.SelectedIndex < 0) throw new ArgumentException("Choose a dimension family / type.");
            // Offset is parsed before spacing, so when both are invalid the offset box gets focus
            // and its error is raised; Tag is set only when both parse.
            window.Tag = new DimensionSettings((WallDimensionReference)reference.SelectedIndex, MilliText(offset), MilliText(spacing), names.IsChecked == true, types[dimensionType.SelectedIndex].Key);
            window.DialogResult = true;
        }, true);
        return window;
    }
    /// <summary>
    /// Shared style for wrapped grey-green text; line height is the font size plus 6, for example
    /// 18 at size 12.
    /// </summary>
    private static TextBlock Text(string value, double size = 12) => new()
    { Text = value, FontSize = size, TextWrapping = TextWrapping.Wrap, LineHeight = size + 6, Margin = new Thickness(0, 4, 0, 4), Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(88, 96, 85)) };
    /// <summary>
    /// Renders a drawing callback into a frozen DrawingImage. The transparent rectangle spans the
    /// full width and height, so the image's bounds are the whole canvas rather than just the drawn
    /// content, which keeps each diagram at a fixed aspect. Freezing makes the drawing immutable.
    /// </summary>
    private static DrawingImage Draw(double width, double height, Action<DrawingContext> draw)
    {
        var group = new DrawingGroup();
        using (DrawingContext dc = group.Open()) { dc.DrawRectangle(System.Windows.Media.Brushes.Transparent, null, new System.Windows.Rect(0, 0, width, height)); draw(dc); }
        group.Freeze();
        return new DrawingImage(group);
    }
    /// <summary>
    /// Draws text at (x, y) in Segoe UI with a pixels-per-dip of 1.
    /// </summary>
    private static void Label(DrawingContext dc, string value, double x, double y, double size = 11) => dc.DrawText(new FormattedText(value, System.Globalization.CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, new System.Windows.Media.Typeface("Segoe UI"), size, System.Windows.Media.Brushes.DarkSlateGray, 1), new System.Windows.Point(x, y));
    /// <summary>
    /// A wall section 276 wide: the light band from y 20 to 65 is the whole wall and the darker
    /// band from y 26 to 48 is the core. Dashed lines mark the chosen reference: mode 0 at 42.5,
    /// the middle of 20 and 65; mode 1 at 37, the middle of 26 and 48; mode 2 at the core edges 26
    /// and 48; any other mode at the faces 20 and 65.
    /// </summary>
    private static ImageSource WallDiagram(int mode) => Draw(300, 82, dc =>
    {
        var edge = new System.Windows.Media.Pen(System.Windows.Media.Brushes.Gray, 1);
        dc.DrawRectangle(System.Windows.Media.Brushes.WhiteSmoke, edge, new System.Windows.Rect(12, 20, 276, 45));
        dc.DrawRectangle(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(166, 179, 166)), edge, new System.Windows.Rect(12, 26, 276, 22));
        Label(dc, "finish", 18, 7); Label(dc, "core", 134, 28); Label(dc, "finish", 243, 66);
        var dimension = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(49, 92, 67)), 2) { DashStyle = System.Windows.Media.DashStyles.Dash };
        foreach (var y in mode == 0 ? new double[] { 42.5 } : mode == 1 ? new double[] { 37 } : mode == 2 ? new double[] { 26, 48 } : new double[] { 20, 65 })
            dc.DrawLine(dimension, new System.Windows.Point(2, y), new System.Windows.Point(298, y));
    });
    /// <summary>
    /// Two rooms sit inside a dashed loop from x 27 to 235, a separate square at x 259 lies outside
    /// it, and a dimension line below has ticks at the wall positions.
    /// </summary>
    private static DrawingImage BoundaryDiagram() => Draw(330, 164, dc =>
    {
        var wall = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(95, 105, 95)), 6);
        dc.DrawRectangle(null, wall, new System.Windows.Rect(45, 40, 168, 76));
        dc.DrawLine(wall, new System.Windows.Point(127, 40), new System.Windows.Point(127, 116));
        dc.DrawRectangle(null, new System.Windows.Media.Pen(System.Windows.Media.Brushes.LightGray, 5), new System.Windows.Rect(259, 62, 54, 54));
        Label(dc, "Room A", 62, 70); Label(dc, "Room B", 146, 70); Label(dc, "outside", 260, 124, 10);
        var loop = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(49, 92, 67)), 1.5) { DashStyle = System.Windows.Media.DashStyles.Dash };
        dc.DrawRectangle(null, loop, new System.Windows.Rect(27, 22, 208, 112));
        Label(dc, "dimensionit", 28, 2);
        var dimension = new System.Windows.Media.Pen(System.Windows.Media.Brushes.DarkSlateGray, 1);
        dc.DrawLine(dimension, new System.Windows.Point(43, 149), new System.Windows.Point(215, 149));
        // 45 and 213 are the outer walls of the rectangle (45 + 168 = 213) and 127 is the dividing
        // wall, so each tick lines up with a wall.
        foreach (var x in new[] { 45, 127, 213 })
        {
            dc.DrawLine(dimension, new System.Windows.Point(x, 140), new System.Windows.Point(x, 158));
            // The short diagonal across each tick is the slash mark drawn on a dimension witness
            // line.
            dc.DrawLine(dimension, new System.Windows.Point(x - 3, 152), new System.Windows.Point(x + 3, 146));
        }
        Label(dc, "dimensions", 255, 145, 10);
    });
    internal static double MilliText(TextBox box)
    {
        // Thousands separators are not allowed and the decimal mark follows the current culture,
        // so "1,300" is rejected where the period is the decimal mark but reads as 1.3 where the
        // comma is, and "1.5" fails where the comma is the decimal mark. Exponents
        // and spaces are rejected too.
        if (!double.TryParse(box.Text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out double value))
        { box.Focus(); throw new ArgumentException("Enter a distance in millimetres, without a thousands separator."); }
        // The value is returned as typed, in millimetres; a leading sign is accepted, so "-500"
        // parses.
        return value;
    }
}
