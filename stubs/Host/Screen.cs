// Reads the screen as a phone's display would show it, as text: the pages in front, their toolbar, tabs and each
// visible element with its name (x:Name, or the page's field), text and state; list rows through their item template.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Host
{
    /// <summary>One thing on the screen a command can address: a view, a toolbar item or a list row.</summary>
    public sealed class Item
    {
        public string Name { get; internal set; }
        public string Text { get; internal set; }
        public object Target { get; internal set; }
        /// <summary>The printed line; null for the views inside a list row, printed as the row.</summary>
        public string Line { get; internal set; }
    }

    public sealed class Screen
    {
        private static readonly FieldInfo ScopeNames = typeof(NameScope).GetField("_values", BindingFlags.NonPublic | BindingFlags.Instance);
        private readonly Dictionary<object, string> names = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);
        private readonly StringBuilder header = new StringBuilder();

        /// <summary>Reads the pages in front, the outermost first; call on the UI thread.</summary>
        public Screen(IReadOnlyList<Page> chain, bool modal)
        {
            var pages = chain.Where(p => !(p is NavigationPage)).ToList();
            if (pages.Count == 0)
            {
                return;
            }
            pages.ForEach(Names);
            var title = pages.Select(p => p.Title).LastOrDefault(t => !string.IsNullOrEmpty(t));
            header.AppendLine("[" + string.Join(" > ", pages.Select(p => p.GetType().Name)) + "]" + (title != null ? " " + Quote(title) : "") + (modal ? " (modal)" : ""));
            var toolbar = pages.SelectMany(p => p.ToolbarItems).ToList();
            foreach (var tool in toolbar)
            {
                var text = string.IsNullOrEmpty(tool.Text) ? Source(tool.IconImageSource) : tool.Text;
                Add(tool, "ToolbarItem", text, (text == tool.Text ? Quote(text) : text) + (tool.IsEnabled ? "" : " disabled"));
            }
            foreach (var carousel in pages.OfType<CarouselPage>())
            {
                header.AppendLine("carousel: " + (carousel.Children.IndexOf(carousel.CurrentPage) + 1) + "/" + carousel.Children.Count);
            }
            foreach (var tabs in pages.OfType<TabbedPage>())
            {
                header.AppendLine("tabs: " + string.Join(" | ", tabs.Children.Select(c => (c == tabs.CurrentPage ? "*" : "") + c.Title)));
            }
            Walk(pages.Last(), null);
        }

        public List<Item> Items { get; } = new List<Item>();

        public override string ToString() => header + string.Concat(Items.Where(i => i.Line != null).Select(i => i.Line + "\n"));

        /// <summary>The item with this name, else the first whose text (or image) is this, that passes the filter.</summary>
        public Item Find(string key, Func<object, bool> filter)
        {
            var candidates = Items.Where(i => filter(i.Target)).ToList();
            return candidates.FirstOrDefault(i => i.Name == key)
                ?? candidates.FirstOrDefault(i => string.Equals(i.Text?.Trim(), key, StringComparison.OrdinalIgnoreCase))
                ?? throw new HostException("nothing on the screen named or reading \"" + key + "\" that takes this command");
        }

        private void Names(Element element)
        {
            if (NameScope.GetNameScope(element) is NameScope scope)
            {
                foreach (var pair in (Dictionary<object, string>)ScopeNames.GetValue(scope))
                {
                    names.TryAdd(pair.Key, pair.Value);
                }
            }
            for (var type = element.GetType(); type.Assembly != typeof(Element).Assembly; type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Element).IsAssignableFrom(field.FieldType) && field.GetValue(element) is object value)
                    {
                        names.TryAdd(value, field.Name);
                    }
                }
            }
        }

        /// <summary>Adds the visible elements under this one; inside a list row (row not null) their texts go to the row.</summary>
        private void Walk(Element element, List<string> row)
        {
            if (element is VisualElement visual && !visual.IsVisible)
            {
                return;
            }
            Names(element);
            var tappable = element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();
            string text = null, state;
            switch (element)
            {
                case Label label: state = Quote(text = label.Text ?? label.FormattedText?.ToString()); break;
                case Button button: state = Quote(text = button.Text); break;
                case ImageButton button: state = text = Source(button.Source); break;
                case Entry entry: state = Quote(entry.Text) + (string.IsNullOrEmpty(entry.Text) && entry.Placeholder != null ? " (" + entry.Placeholder + ")" : "") + (entry.IsPassword ? " password" : "") + (entry.IsReadOnly ? " read-only" : ""); break;
                case InputView input: state = Quote(input.Text); break;
                case CheckBox box: state = box.IsChecked ? "[x]" : "[ ]"; break;
                case Switch toggle: state = toggle.IsToggled ? "on" : "off"; break;
                case Picker picker: state = Quote(picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : null) + " of " + string.Join("|", picker.Items); break;
                case Slider slider: state = string.Format(CultureInfo.InvariantCulture, "{0:0.##} ({1:0.##}..{2:0.##})", slider.Value, slider.Minimum, slider.Maximum); break;
                case ProgressBar bar: state = string.Format(CultureInfo.InvariantCulture, "{0:0}%", bar.Progress * 100); break;
                case ActivityIndicator spinner: state = spinner.IsRunning ? "running" : null; break;
                case Image image: state = text = Source(image.Source); break;
                case ListView list: ListRows(list); return;
                default: state = tappable ? "" : null; break;
            }
            if (state != null)
            {
                state += (element is VisualElement v && !v.IsEnabled ? " disabled" : "") + (tappable ? " tap" : "");
                if (row == null)
                {
                    Add(element, element.GetType().Name, text, state);
                }
                else
                {
                    row.Add(state.Trim());
                    Items.Add(new Item { Name = Name(element), Text = text, Target = element });
                }
            }
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                Walk(child, row);
            }
        }

        private void ListRows(ListView list)
        {
            var rows = list.TemplatedItems;
            Add(list, "ListView", null, rows.Count + " rows");
            for (int i = 0; i < rows.Count; i++)
            {
                var cell = rows[i];
                var texts = new List<string>();
                switch (cell)
                {
                    case ViewCell viewCell: Walk(viewCell.View, texts); break;
                    case TextCell textCell: texts.Add(Quote(textCell.Text)); texts.Add(textCell.Detail == null ? null : Quote(textCell.Detail)); break;
                    default: texts.Add(Quote(cell.BindingContext?.ToString())); break;
                }
                var selected = list.SelectedItem != null && Equals(list.SelectedItem, cell.BindingContext);
                Items.Add(new Item { Target = list, Line = "    " + (selected ? "*" : " ") + "[" + i + "] " + string.Join(" | ", texts.Where(t => !string.IsNullOrEmpty(t) && t != "\"\"")) });
            }
        }

        private void Add(object target, string type, string text, string state)
        {
            var name = Name(target);
            Items.Add(new Item { Name = name, Text = text, Target = target, Line = "  " + (name != null ? name + " " : "") + type + (state.Length > 0 ? " " + state : "") });
        }

        private string Name(object target) => names.TryGetValue(target, out var name) ? name : null;

        private static string Quote(string text) => "\"" + text + "\"";

        private static string Source(ImageSource source)
        {
            switch (source)
            {
                case FileImageSource file: return file.File;
                case UriImageSource uri: return uri.Uri?.ToString();
                case null: return null;
                default: return "(" + source.GetType().Name + ")";
            }
        }
    }

    /// <summary>A command the screen cannot take; the host prints its message.</summary>
    public sealed class HostException : Exception
    {
        public HostException(string message) : base(message) { }
    }
}
