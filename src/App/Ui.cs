/*
 * Builds the WPF elements that settings pages are made from, each with fixed sizes, spacing and
 * opacity rather than colours. Callers build rows with Row, each usually holding a control from
 * Switch, Slider, Combo, Button, Field or Colours, and pass them to Card, which stacks them with
 * dividers. Each control factory takes a callback and attaches it only after setting the starting
 * value, so building a page never reports a change.
 */
namespace Encore;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// <summary>
/// The pieces the per-application controls, widgets and about page all repeat: a section of
/// grouped rows in the conventional settings style (a rounded card holding title/detail rows
/// with dividers), a toggle, a slider and a readout. Text takes the host theme's own
/// colours, so the editing page, the widget window and anything a themer styles all match.
/// </summary>
public static class Ui
{
    /// <summary>
    /// Faint text is dimmed with opacity rather than a colour, so it fades whatever foreground it
    /// inherits. Text wraps unless wrap is false.
    /// </summary>
    public static TextBlock Text(string text, double size = 13, bool faint = false, bool bold = false, bool wrap = true)
        => new()
        {
            Text = text,
            FontSize = size,
            Opacity = faint ? 0.62 : 1.0,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
        };

    public static TextBlock Heading(string text) => new()
    {
        Text = text,
        FontSize = 13,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(4, 18, 0, 6),
    };

    /// <summary>
    /// A rounded group of rows with hairline dividers between them. Null rows are skipped, so
    /// callers can leave out a row that does not apply.
    /// </summary>
    public static Border Card(params UIElement?[] rows)
    {
        var stack = new StackPanel();
        // The flag puts dividers only between rows that are shown: rows (a, null, b) give a,
        // divider, b, and a leading null never produces a leading divider.
        var first = true;
        foreach (var row in rows)
        {
            if (row is null)
            {
                continue;
            }
            if (!first)
            {
                stack.Children.Add(new Border
                {
                    Height = 1,
                    Opacity = .12,
                    Background = Brushes.Gray,
                    Margin = new Thickness(12, 0, 12, 0),
                });
            }
            stack.Children.Add(row);
            first = false;
        }
        // Border and fill are mid grey at alpha 48 and 20 out of 255, so the card shows as a faint
        // tint on a light or dark background alike.
        return new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(48, 128, 128, 128)),
            Background = new SolidColorBrush(Color.FromArgb(20, 128, 128, 128)),
            Child = stack,
            Margin = new Thickness(0, 0, 0, 4),
        };
    }

    public static Grid Row(string title, string? detail = "", UIElement? control = null)
    {
        var grid = new Grid { Margin = new Thickness(12, 9, 12, 9) };
        // The star column takes the width left over and the auto column fits the control, so a
        // long title wraps instead of pushing the control out of view.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Text(title));
        if (!string.IsNullOrEmpty(detail))
        {
            text.Children.Add(Text(detail, 12, faint: true));
        }
        grid.Children.Add(text);

        if (control is not null)
        {
            // Alignment and margin are set only on a FrameworkElement, and they replace any margin
            // the caller gave it; any other UIElement is placed as it is.
            if (control is FrameworkElement element)
            {
                element.VerticalAlignment = VerticalAlignment.Center;
                element.Margin = new Thickness(16, 0, 0, 0);
            }
            Grid.SetColumn(control, 1);
            grid.Children.Add(control);
        }
        return grid;
    }

    public static UIElement Note(string text) => new TextBlock
    {
        Text = text,
        FontSize = 12,
        Opacity = .62,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(4, 2, 4, 8),
    };

    public static CheckBox Switch(bool on, Action<bool> changed)
    {
        // IsChecked is set before the handlers are attached, so the starting state does not call
        // changed.
        var check = new CheckBox { IsChecked = on };
        check.Checked += (_, _) => changed(true);
        check.Unchecked += (_, _) => changed(false);
        return check;
    }

    public static Slider Slider(double min, double max, double value, Action<double> changed, double width = 180)
    {
        // Math.Clamp throws when min is greater than max, so callers must pass min no greater than
        // max. A stored value outside the range is shown clamped, but changed is not called for
        // it.
        var slider = new Slider
        {
            Minimum = min,
            Maximum = max,
            Value = Math.Clamp(value, min, max),
            Width = width,
        };
        // ValueChanged fires on every step of a drag, so changed can run many times during one
        // move.
        slider.ValueChanged += (_, e) => changed(e.NewValue);
        return slider;
    }

    public static ComboBox Combo(IEnumerable<(string Label, string Value)> choices, string current, Action<string> changed, double width = 190)
    {
        var list = choices.ToList();
        var combo = new ComboBox { Width = width };
        foreach (var (label, value) in list)
        {
            combo.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        }
        // FindIndex gives -1 when current matches no value, and Max turns that into 0. The first
        // choice is then shown, but changed is not called, so the stored value stays until the
        // user picks one.
        combo.SelectedIndex = Math.Max(0, list.FindIndex(c => c.Value == current));
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedItem is ComboBoxItem { Tag: string value })
            {
                changed(value);
            }
        };
        return combo;
    }

    public static Button Button(string text, Action clicked)
    {
        var button = new Button { Content = text, Padding = new Thickness(12, 5, 12, 5) };
        button.Click += (_, _) => clicked();
        return button;
    }

    public static TextBox Field(string text, Action<string> committed, double width = 190)
    {
        var box = new TextBox { Text = text, Width = width };
        // Enter commits, and losing focus afterwards commits the same text again, so committed
        // must tolerate being called twice.
        box.LostFocus += (_, _) => committed(box.Text);
        box.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                committed(box.Text);
            }
        };
        return box;
    }

    /// <summary>A row of colour swatches plus a typed value.</summary>
    public static StackPanel Colours(string current, Action<string> changed)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        // The swatch matching current, ignoring case, gets a 2-pixel white border: a current value
        // of "#e8503f" marks the first swatch. This marking is made only when the panel is built.
        foreach (var hex in new[] { "#E8503F", "#FF7A59", "#F5A623", "#34C759", "#3D8BFF", "#7AA2FF", "#AF52DE", "#8E8E93", "#1D1D1F" })
        {
            var swatch = new Border
            {
                Width = 20,
                Height = 20,
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 6, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = new SolidColorBrush(Theme.Colour(hex, Colors.Gray)),
                ToolTip = hex,
                BorderThickness = new Thickness(hex.Equals(current, StringComparison.OrdinalIgnoreCase) ? 2 : 0),
                BorderBrush = Brushes.White,
            };
            swatch.MouseLeftButtonUp += (_, _) => changed(hex);
            panel.Children.Add(swatch);
        }
        // Typed text is trimmed and upper-cased before it is reported, so " #3d8bff" is reported
        // as "#3D8BFF", the same form a swatch reports. Text that Hex.IsColour rejects is ignored
        // and stays in the box.
        panel.Children.Add(Field(current, text =>
        {
            if (Hex.IsColour(text.Trim()))
            {
                changed(text.Trim().ToUpperInvariant());
            }
        }, width: 84));
        return panel;
    }
}
