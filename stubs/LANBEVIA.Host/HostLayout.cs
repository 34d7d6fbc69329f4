// Stand-in for the MAUI platform host (WinUI on the PC, Android on tablets): the window's size, the
// layout pass the platform runs when a view asks to be measured again, and the platform's scroll viewer,
// which carries out scroll requests. Every shown view gets a handler, as the platform gives each view a
// native control; text is measured roughly (no fonts are rendered here).
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Layouts;

namespace LANBEVIA.Host;

public sealed partial class Host
{
    /// <summary>The window's size: a PC screen for the hub, an Android tablet (portrait) for a tablet.</summary>
    public Size WindowSize => Tablet ? new Size(800, 1280) : new Size(1600, 900);

    private bool _layoutQueued;

    /// <summary>Queues one layout pass, as the platform does when a view's measure is invalidated.</summary>
    private void RequestLayout()
    {
        if (_layoutQueued) return;
        _layoutQueued = true;
        Ui.Dispatch(LayoutPages);
    }

    /// <summary>Measures and arranges the window's page and its modal pages at the window's size.</summary>
    private void LayoutPages()
    {
        _layoutQueued = false;
        if (Window.Page is null) return;
        foreach (IView page in ModalStack.Prepend(Window.Page))
        {
            AttachHandlers((Element)page);
            page.Measure(WindowSize.Width, WindowSize.Height);
            page.Arrange(new Rect(Point.Zero, WindowSize));
        }
    }

    private void AttachHandlers(Element element)
    {
        if (element is VisualElement { Handler: null } visual)
        {
            var handler = new ViewStandIn(this);
            handler.SetMauiContext(_context);
            visual.Handler = handler;
        }
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().ToList())
            AttachHandlers(child);
    }

    private sealed class ViewStandIn(Host host) : ViewHandler<IView, object>(new PropertyMapper<IView>(), new CommandMapper<IView, ViewStandIn>
    {
        [nameof(IScrollView.RequestScrollTo)] = (_, view, request) => ScrollTo((ScrollView)view, (ScrollToRequest)request!),
    })
    {
        protected override object CreatePlatformView() => new object();

        /// <summary>A changed property, a child added or removed, or a measure invalidated makes the platform lay the window out again.</summary>
        public override void UpdateValue(string property)
        {
            base.UpdateValue(property);
            host.RequestLayout();
        }

        public override void Invoke(string command, object? args)
        {
            base.Invoke(command, args);
            if (command != nameof(IScrollView.RequestScrollTo)) host.RequestLayout();
        }

        public override Size GetDesiredSize(double widthConstraint, double heightConstraint)
        {
            var view = VirtualView;
            if (Microsoft.Maui.Primitives.Dimension.IsExplicitSet(view.Width)) widthConstraint = view.Width;
            if (Microsoft.Maui.Primitives.Dimension.IsExplicitSet(view.Height)) heightConstraint = view.Height;
            var measured = view is ICrossPlatformLayout layout ? layout.CrossPlatformMeasure(widthConstraint, heightConstraint) : TextSize(view, widthConstraint);
            // A scroll viewer takes at most the room it is given and scrolls the rest of its content.
            if (view is IScrollView) measured = new Size(Math.Min(measured.Width, widthConstraint), Math.Min(measured.Height, heightConstraint));
            return new Size(
                LayoutManager.ResolveConstraints(double.PositiveInfinity, view.Width, measured.Width, view.MinimumWidth, view.MaximumWidth),
                LayoutManager.ResolveConstraints(double.PositiveInfinity, view.Height, measured.Height, view.MinimumHeight, view.MaximumHeight));
        }

        public override void PlatformArrange(Rect frame)
        {
            if (VirtualView is ICrossPlatformLayout layout) layout.CrossPlatformArrange(new Rect(Point.Zero, frame.Size));
        }

        /// <summary>A line of text is about 0.55 em wide a character and 1.4 em high, wrapped at the width given.</summary>
        private static Size TextSize(IView view, double widthConstraint)
        {
            var text = (view as IText)?.Text ?? (view as ITextInput)?.Text ?? (view as IPicker)?.Title;
            if (view is not (IText or ITextInput or IPicker)) return Size.Zero;
            var size = (view as ITextStyle)?.Font.Size is > 0 and var font ? font : 14;
            var width = Math.Max(1, text?.Length ?? 0) * size * 0.55 + (view is IText and not ILabel ? 24 : 0);
            var lines = double.IsFinite(widthConstraint) && widthConstraint > 0 ? Math.Ceiling(width / widthConstraint) : 1;
            return new Size(Math.Min(width, widthConstraint), lines * size * 1.4 + (view is ILabel ? 0 : 16));
        }

        /// <summary>Scrolls as the platform's scroll viewer does: the offset kept inside the content, Scrolled raised, the request finished.</summary>
        private static void ScrollTo(ScrollView scroll, ScrollToRequest request)
        {
            var x = Math.Clamp(request.HorizontalOffset, 0, Math.Max(0, scroll.ContentSize.Width + scroll.Padding.HorizontalThickness - scroll.Width));
            var y = Math.Clamp(request.VerticalOffset, 0, Math.Max(0, scroll.ContentSize.Height + scroll.Padding.VerticalThickness - scroll.Height));
            scroll.SetScrolledPosition(x, y);
            scroll.SendScrollFinished();
        }
    }
}
