// Stand-in for the MAUI platform host (WinUI on the PC, Android on tablets): its screen and its user.
// Prints the current page's visible controls as text (name = x:Name/StyleId, AutomationId, or the
// page's field holding the control) and acts on them as a user would (click, type, pick, tap, scan a
// shown QR code).
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace LANBEVIA.Host;

public sealed partial class Host
{
    private const int MaxItems = 60;
    private readonly List<(string? Name, string? Text, Element Element)> _shown = new();
    private readonly Dictionary<Element, string> _fieldNames = new(ReferenceEqualityComparer.Instance);
    private readonly ConditionalWeakTable<ItemsView, Dictionary<object, View?>> _itemViews = new();

    private string Render()
    {
        _shown.Clear();
        _fieldNames.Clear();
        if (TopPage is not { } top) return "(no page)" + Environment.NewLine;
        var page = Inner(top);
        var screen = new StringBuilder($"== {page.GetType().Name}");
        if (!string.IsNullOrEmpty(page.Title)) screen.Append($" \"{page.Title}\"");
        if (ModalStack.Count > 0) screen.Append($" (modal {ModalStack.Count})");
        screen.AppendLine();
        Walk(page, 1, screen);
        if (Pending is { } question) screen.AppendLine("? " + question);
        return screen.ToString();
    }

    private void Walk(Element element, int depth, StringBuilder screen)
    {
        if (element is VisualElement { IsVisible: false }) return;
        IndexFields(element);
        var line = Describe(element);
        if (line is not null) screen.Append(' ', depth * 2).AppendLine(line);
        if (line is not null) depth++;
        if (element is ItemsView items) { WalkItems(items, depth, screen); return; }
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().ToList())
            Walk(child, depth, screen);
    }

    private void WalkItems(ItemsView items, int depth, StringBuilder screen)
    {
        var list = Items(items);
        var selected = items is SelectableItemsView selectable
            ? (selectable.SelectedItems ?? []).Append(selectable.SelectedItem).ToHashSet() : [];
        if (list.Count == 0 && items.EmptyView is string empty) screen.Append(' ', depth * 2).AppendLine($"(empty) \"{Flat(empty)}\"");
        // Views and lines are built for the first 60 items, whatever the scroll position; a
        // device's list builds rows for the items in view.
        for (var i = 0; i < Math.Min(list.Count, MaxItems); i++)
        {
            var view = ItemView(items, list[i]);
            screen.Append(' ', depth * 2).Append($"[{i}]{(selected.Contains(list[i]) ? "*" : "")}");
            screen.AppendLine(view is null ? " " + Flat(list[i]?.ToString() ?? "") : "");
            if (view is not null) Walk(view, depth + 1, screen);
        }
        if (list.Count > MaxItems) screen.Append(' ', depth * 2).AppendLine($"... {list.Count - MaxItems} more");
        if (_itemViews.TryGetValue(items, out var views))
            foreach (var stale in views.Keys.Where(item => !list.Contains(item)).ToList())
            {
                if (views[stale] is { } view) items.RemoveLogicalChild(view);
                views.Remove(stale);
            }
    }

    /// <summary>The shown rows; a grouped list shows each group's header row followed by its items.</summary>
    private static List<object> Items(ItemsView items) => items is GroupableItemsView { IsGrouped: true }
        ? Sources(items).SelectMany(group => (group as IEnumerable)?.Cast<object>().Prepend(group) ?? [group]).ToList()
        : Sources(items).ToList();

    private static IEnumerable<object> Sources(ItemsView items) => items.ItemsSource?.Cast<object>() ?? [];

    /// <summary>Builds an item's view from the template, as the platform's list does for each shown row.</summary>
    private View? ItemView(ItemsView items, object? item)
    {
        if (item is null) return null;
        var views = _itemViews.GetOrCreateValue(items);
        if (views.TryGetValue(item, out var view)) return view;
        var template = items is GroupableItemsView { IsGrouped: true } grouped && Sources(items).Contains(item) ? grouped.GroupHeaderTemplate
            : items.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, items) : items.ItemTemplate;
        view = template?.CreateContent() as View;
        if (view is not null)
        {
            view.BindingContext = item;
            items.AddLogicalChild(view);
        }
        return views[item] = view;
    }

    /// <summary>Names controls after the fields of the app's own pages and views that hold them.</summary>
    private void IndexFields(Element owner)
    {
        for (var type = owner.GetType(); type is not null && !type.Assembly.FullName!.StartsWith("Microsoft.Maui"); type = type.BaseType)
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (typeof(Element).IsAssignableFrom(field.FieldType) && field.GetValue(owner) is Element held && held != owner)
                    _fieldNames.TryAdd(held, field.Name.StartsWith('<') ? field.Name[1..field.Name.IndexOf('>')] : field.Name.TrimStart('_'));
    }

    private string? NameOf(Element element) =>
        new[] { element.StyleId, element.AutomationId, _fieldNames.GetValueOrDefault(element) }.FirstOrDefault(name => !string.IsNullOrEmpty(name));

    private static string Flat(string text) =>
        (text.Length > 120 ? text[..117] + "..." : text).ReplaceLineEndings(" / ");

    private string? Describe(Element element)
    {
        var name = NameOf(element);
        string? text = null, extra = null;
        var show = name is not null;
        switch (element)
        {
            case Button button: text = button.Text; show = true; break;
            case ImageButton: show = true; break;
            case Image { Source: not null, Width: > 0 } image: extra = $" {image.Width:0}x{image.Height:0}"; show = true; break;
            case Label label: text = label.Text ?? label.FormattedText?.ToString(); show |= !string.IsNullOrEmpty(text); break;
            case InputView input:
                text = input.Text ?? "";
                extra = string.IsNullOrEmpty(input.Placeholder) ? null : $" (placeholder: {input.Placeholder})";
                show = true;
                break;
            case Picker picker:
                text = picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "";
                extra = " [" + string.Join(" | ", picker.Items.Select((item, i) => $"{i}:{item}")) + "]";
                show = true;
                break;
            case CheckBox check: extra = check.IsChecked ? " [x]" : " [ ]"; show = true; break;
            case Switch toggle: extra = toggle.IsToggled ? " [on]" : " [off]"; show = true; break;
            case RadioButton radio: text = radio.Content?.ToString(); extra = radio.IsChecked ? " (o)" : " ( )"; show = true; break;
            case DatePicker date: text = $"{date.Date:yyyy-MM-dd}"; show = true; break;
            case TimePicker time: text = $"{time.Time}"; show = true; break;
            case Slider slider: text = $"{slider.Value}"; show = true; break;
            case ItemsView items: extra = $" ({Items(items).Count} items)"; show = true; break;
            case ZXing.Net.Maui.Controls.CameraBarcodeReaderView: show = true; break;
        }
        if (element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any()) { extra += " (tap)"; show = true; }
        if (FlyoutBase.GetContextFlyout(element) is MenuFlyout menu) { extra += " (menu: " + string.Join(" | ", MenuItems(menu).Select(item => item.Text)) + ")"; show = true; }
        if (!show) return null;
        if (element is VisualElement { IsEnabled: false }) extra += " [disabled]";
        _shown.Add((name, text, element));
        return $"{element.GetType().Name}{(name is null ? "" : " " + name)}{(text is null ? "" : $" \"{Flat(text)}\"")}{extra}";
    }

    /// <summary>Finds a shown control by name, else by its text; `name@N` takes the N-th (from 0) of several.</summary>
    private Element Find(string target)
    {
        Render();
        var nth = 0;
        if (target.LastIndexOf('@') is var at and > 0 && int.TryParse(target[(at + 1)..], out nth)) target = target[..at];
        var matches = _shown.Where(shown => shown.Name == target).ToList();
        if (matches.Count == 0) matches = _shown.Where(shown => string.Equals(shown.Name, target, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count == 0) matches = _shown.Where(shown => string.Equals(shown.Text?.Trim(), target, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count == 0) matches = _shown.Where(shown => shown.Element.GetType().Name == target).ToList();
        return nth < matches.Count ? matches[nth].Element : throw new ArgumentException($"no control '{target}' on screen");
    }

    private string? Act(string verb, string target, string value)
    {
        if (target.Length == 0) return $"usage: {Commands}";
        var element = Find(target);
        if (element is VisualElement { IsEnabled: false }) return $"'{target}' is disabled";
        switch (verb, element)
        {
            case ("click", IButtonController button): button.SendClicked(); break;
            case ("click", CheckBox check): check.IsChecked = !check.IsChecked; break;
            case ("click", Switch toggle): toggle.IsToggled = !toggle.IsToggled; break;
            case ("click", RadioButton radio): radio.IsChecked = true; break;
            case ("click" or "tap", View view) when Tap(view, value.Length > 0 ? ParsePoint(value) : null): break;
            case ("draw", IGraphicsView graphics): Draw(graphics, value); break;
            case ("type", InputView input): input.Text = value; break;
            case ("type", ZXing.Net.Maui.Controls.CameraBarcodeReaderView reader): reader.Scan(value); break;
            case ("scan", Image { Source: { } source }): return "scanned: " + ReadQr(source);
            case ("type", DatePicker date): date.Date = DateTime.Parse(value); break;
            case ("type", TimePicker time): time.Time = TimeSpan.Parse(value); break;
            case ("type", Slider slider): slider.Value = double.Parse(value); break;
            case ("pick", Picker picker):
                var index = int.TryParse(value, out var i) ? i : picker.Items.IndexOf(picker.Items.FirstOrDefault(item => string.Equals(item, value, StringComparison.OrdinalIgnoreCase)) ?? "\0");
                if (index < 0 || index >= picker.Items.Count) return $"'{target}' has no item '{value}'";
                picker.SelectedIndex = index;
                break;
            case ("pick", ItemsView items): return Pick(items, target, value);
            case ("pick", View view) when FlyoutBase.GetContextFlyout(view) is MenuFlyout menu:
                if (MenuItems(menu).FirstOrDefault(item => string.Equals(item.Text, value, StringComparison.OrdinalIgnoreCase)) is not { } chosen) return $"'{target}' has no menu item '{value}'";
                ((IMenuItemController)chosen).Activate();
                break;
            default: return $"can't {verb} '{target}' ({element.GetType().Name})";
        }
        return null;
    }

    private string? Pick(ItemsView items, string target, string value)
    {
        var list = Items(items);
        var item = int.TryParse(value, out var i) && i >= 0 && i < list.Count ? list[i]
            : list.FirstOrDefault(candidate => Texts(ItemView(items, candidate), candidate).Any(text => text.Contains(value, StringComparison.OrdinalIgnoreCase)));
        if (item is null) return $"'{target}' has no item '{value}'";
        if (items is SelectableItemsView { SelectionMode: SelectionMode.Multiple } multiple)
        {
            if (!multiple.SelectedItems.Remove(item)) multiple.SelectedItems.Add(item);
        }
        else if (items is SelectableItemsView { SelectionMode: SelectionMode.Single } single) single.SelectedItem = item;
        else if (ItemView(items, item) is not { } view || !Descendants(view).Any(child => Tap(child)))
            return $"items of '{target}' can't be selected";
        return null;
    }

    private static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;

    /// <summary>Sends the view's tap gestures the way a touch would (TapGestureRecognizer.SendTapped is internal),
    /// at a point of the view when given (`tap <name> x,y`); a view not laid out yet takes its requested size.</summary>
    private static bool Tap(View view, Point? at = null)
    {
        var taps = view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
        if (at is not null && view.Width <= 0)
            view.Frame = new Rect(0, 0, view.WidthRequest > 0 ? view.WidthRequest : 1000, view.HeightRequest > 0 ? view.HeightRequest : 1000);
        foreach (var tap in taps) SendTapped.Invoke(tap, [view, at is null ? null : (Func<IElement?, Point?>)(_ => at)]);
        return taps.Count > 0;
    }

    /// <summary>Reads the QR code of a shown image (`scan <name>`), as a phone camera held to the screen would, with ZXing.Net as the app uses.</summary>
    private static string ReadQr(ImageSource source)
    {
        using var stream = source switch
        {
            StreamImageSource image => image.Stream(CancellationToken.None).GetAwaiter().GetResult(),
            FileImageSource file => File.OpenRead(file.File),
            _ => throw new ArgumentException($"can't read a {source.GetType().Name}"),
        };
        using var bitmap = SkiaSharp.SKBitmap.Decode(stream);
        using var gray = bitmap.Copy(SkiaSharp.SKColorType.Gray8);
        var luminance = new ZXing.RGBLuminanceSource(gray.Bytes, gray.Width, gray.Height, ZXing.RGBLuminanceSource.BitmapFormat.Gray8);
        return new ZXing.BarcodeReaderGeneric().Decode(luminance)?.Text ?? throw new ArgumentException("no QR code in the image");
    }

    private static Point ParsePoint(string text) =>
        text.Split(',') is [var x, var y] ? new Point(double.Parse(x), double.Parse(y)) : throw new ArgumentException($"'{text}' is not x,y");

    /// <summary>Draws strokes on a GraphicsView as a finger would (`draw <name> x,y x,y … | x,y …`, one stroke per `|`).</summary>
    private static void Draw(IGraphicsView view, string strokes)
    {
        foreach (var stroke in strokes.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            var points = stroke.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(ParsePoint).Select(p => new PointF((float)p.X, (float)p.Y)).ToArray();
            if (points.Length == 0) continue;
            // Each point is sent in its own one-point array, as a single finger would.
            view.StartInteraction([points[0]]);
            foreach (var point in points.Skip(1)) view.DragInteraction([point]);
            // Every stroke ends with isInsideBounds true, even when its last point lies outside
            // the view; a device reports whether the touch actually ended inside it.
            view.EndInteraction([points[^1]], true);
        }
    }

    /// <summary>The items of a context menu (right-click on the PC, long press on a tablet), submenus flattened; `pick <name> <item>` clicks one.</summary>
    private static IEnumerable<MenuItem> MenuItems(IEnumerable<IMenuElement> menu) =>
        menu.SelectMany(item => item is MenuFlyoutSubItem sub ? MenuItems(sub) : item is MenuItem { IsEnabled: true } plain and not MenuFlyoutSeparator ? [plain] : Enumerable.Empty<MenuItem>());

    private static IEnumerable<View> Descendants(Element element) =>
        (element is View view ? [view] : Enumerable.Empty<View>())
            .Concat(((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().SelectMany(Descendants));

    private static IEnumerable<string> Texts(View? view, object item) => view is null ? [item.ToString() ?? ""]
        : Descendants(view).Select(child => child switch { Label label => label.Text, Button button => button.Text, _ => null }).OfType<string>();
}
