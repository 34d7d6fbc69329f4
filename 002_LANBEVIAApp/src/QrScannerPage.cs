/*
 * Presents a full-screen camera view that reads a single QR code and reports it through the
 * Completion task: the decoded text, or null when cancelled or left. Scans, the cancel button,
 * CancelAndDrainAsync and OnDisappearing all converge on one _completed flag, so only the first of
 * them settles the task. CloseScannerAsync also pops the page from the modal stack and records any
 * navigation failure as the task's exception.
 */
using LANBEVIA.App.Services;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;

namespace LANBEVIA.App;

public sealed class QrScannerPage : ContentPage, IGuidedPairingQrScannerOwner
{
    private readonly TaskCompletionSource<string?> _completion;
    private readonly CameraBarcodeReaderView _reader;
    private bool _completed;
    private Task? _cancellationDrain;

    public QrScannerPage(string title, string cancelText)
    {
        // Continuations run asynchronously, so code awaiting Completion does not run inside
        // TrySetResult while the page is still closing.
        _completion = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Title = title;
        BackgroundColor = Colors.Black;
        Completion = _completion.Task;
        var reader = new CameraBarcodeReaderView
        {
            IsDetecting = true,
            Options = new BarcodeReaderOptions { Formats = BarcodeFormat.QrCode, AutoRotate = true, Multiple = false },
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };
        _reader = reader;
        reader.BarcodesDetected += (_, args) =>
        {
            var value = args.Results.FirstOrDefault()?.Value;
            if (string.IsNullOrWhiteSpace(value))
                return;
            // Closing is marshalled to the main thread because it changes navigation and view
            // state. Later detections are ignored by the _completed check.
            MainThread.BeginInvokeOnMainThread(async () => await CloseScannerAsync(value));
        };
        var close = new Button
        {
            Text = cancelText,
            CornerRadius = 6,
            BackgroundColor = Color.FromArgb("#F8FAFC"),
            TextColor = Color.FromArgb("#182230"),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.End,
            Margin = 18
        };
        close.Clicked += async (_, _) => await CloseScannerAsync(null);
        var root = new Grid();
        root.Children.Add(reader);
        root.Children.Add(new Border
        {
            Padding = 12, BackgroundColor = Color.FromArgb("#CC101828"), Stroke = Color.FromArgb("#44566C"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Start, Margin = 18,
            Content = new Label { Text = title, TextColor = Colors.White, FontAttributes = FontAttributes.Bold }
        });
        root.Children.Add(close);
        Content = root;
    }

    public Task<string?> Completion { get; }
    public Task CancelAndDrainAsync()
    {
        // The first call's task is cached, so repeated calls share one cancellation. It runs on
        // the dispatcher thread when called from elsewhere.
        return _cancellationDrain ??= Dispatcher.IsDispatchRequired
            ? Dispatcher.DispatchAsync(CancelAndDrainCoreAsync)
            : CancelAndDrainCoreAsync();
    }

    private async Task CancelAndDrainCoreAsync()
    {
        await CloseScannerAsync(null);
        // Awaiting Completion ensures the page has been popped, or the close has failed, before
        // the camera handler is disconnected.
        await Completion;
        _reader.Handler?.DisconnectHandler();
    }

    private async Task CloseScannerAsync(string? value)
    {
        if (_completed)
            return;
        // Set before any await, so scans or cancels arriving during PopModalAsync, and the
        // OnDisappearing it triggers, return early and leave the first result in place.
        _completed = true;
        _reader.IsDetecting = false;
        try
        {
            // A scanner that is not on the modal stack is completed without navigation. A scanner
            // that is on the stack is popped only when it is the top page.
            if (Navigation.ModalStack.Contains(this))
            {
                if (Navigation.ModalStack.LastOrDefault() != this)
                    throw new InvalidOperationException("The scanner is covered by another page. Cancellation has not drained.");
                await Navigation.PopModalAsync();
            }
            _completion.TrySetResult(value);
        }
        catch (Exception ex)
        {
            _completion.TrySetException(ex);
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Detection pauses whenever the page is hidden, and OnAppearing resumes it only while the
        // task is still unsettled.
        _reader.IsDetecting = false;
        // Leaving the page by other means, such as back navigation, still completes the task with
        // null so awaiting callers do not hang.
        // A page pushed on top only covers the scanner; it stays open and resumes detection later.
        if (_completed) return;
        if (Navigation.ModalStack.Contains(this) && Navigation.ModalStack.LastOrDefault() != this) return;
        // Marked complete before settling, so a later CloseScannerAsync does nothing.
        _completed = true;
        _completion.TrySetResult(null);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (!_completed)
            _reader.IsDetecting = true;
    }
}
