/*
 * Presents a modal signature pad and resolves Completion with the result. Completion gets a base64
 * PNG when the signer taps Use, null when they cancel or the page is dismissed from outside, or an
 * exception when a save or the pop fails. Touch events feed strokes into the nested drawable,
 * which keeps ink coordinates separate from the on-screen view transform so a resized canvas still
 * shows the whole signature. After each finished stroke, undo or clear, the current ink is
 * exported and handed to the draft or final save callback. Those saves are chained one after
 * another, and closing the page waits for the last one.
 */
using LANBEVIA.App.Services;
namespace LANBEVIA.App;
public sealed class SignatureCapturePage : ContentPage
{
    /// <summary>
    /// Every saved or returned PNG uses this pixel size, and a restored draft that was not
    /// quality-approved must match it exactly.
    /// </summary>
    private const int ExportWidth = 1000, ExportHeight = 360;
    /// <summary>
    /// RestoreDraft runs before any view is built, so the stroke buttons and ink controls below
    /// start from the restored state and the default pen width of 7.
    /// </summary>
    public SignatureCapturePage(string title, string hint, string clearText, string cancelText, string useText, string requiredMessage, string qualityMessage, string? restoredInk = null, Func<string, Task>? saveInk = null, string thinText = "Thin", string normalText = "Normal", string thickText = "Thick", string signerName = "", string documentName = "", string departmentName = "", string signingDay = "", string confirmationText = "", View? documentPreview = null, string detailsStep = "Details", string confirmStep = "Confirm", string undoText = "Undo last stroke", bool restoredInkQualityApproved = true, Func<string, bool, Task>? saveDraftInk = null, string saveErrorText = "The signature could not be saved. Try again.", SigningComfortOptions? comfortOptions = null, string languageCode = "en") { Title=title; BackgroundColor=Color.FromArgb("#F5F7FA"); _saveInk=saveInk; _saveDraftInk=saveDraftInk; _drawable.RestoreDraft(restoredInk,restoredInkQualityApproved);
        _saveError=new Label{AutomationId="SignatureDraftSaveError",Text=saveErrorText,TextColor=Color.FromArgb("#B42318"),FontSize=13,IsVisible=false,LineBreakMode=LineBreakMode.WordWrap};
        // The three pen widths must match the values that UpdateStrokeButtons compares against (4,
        // 7 and 11) so that the right button is highlighted.
        _signatureView=new GraphicsView { AutomationId="SignatureCanvas", Drawable=_drawable, MinimumHeightRequest=240, BackgroundColor=Colors.White, HorizontalOptions=LayoutOptions.Fill, VerticalOptions=LayoutOptions.Fill }; _signatureView.StartInteraction += OnStartInteraction; SemanticProperties.SetDescription(_signatureView,title); _signatureView.DragInteraction += OnDragInteraction; _signatureView.EndInteraction += OnEndInteraction; _signatureView.CancelInteraction += OnCancelInteraction; _thinButton=CreateStrokeButton(thinText,4f); _normalButton=CreateStrokeButton(normalText,7f); _thickButton=CreateStrokeButton(thickText,11f); UpdateStrokeButtons();
        // Undo does nothing while closing, completed or mid-stroke. After removing a stroke it
        // saves the remaining ink, or an empty string if no ink is left, so the stored draft
        // follows the pad.
        _undoButton=new Button { AutomationId="SignatureUndoButton", ImageSource="ui_undo2_normal.png", WidthRequest=48, HeightRequest=48, Padding=new Thickness(10), CornerRadius=4, BackgroundColor=Color.FromArgb("#E9EEF5") }; SemanticProperties.SetDescription(_undoButton,undoText); ToolTipProperties.SetText(_undoButton,undoText); _undoButton.Clicked += async (_,_) => { if (_completed || _closing || _drawing || !_drawable.UndoLastStroke()) return; _signatureView.Invalidate(); UpdateInkControls(); await SaveInkAsync(_drawable.HasSignature ? _drawable.ExportPngBase64(ExportWidth,ExportHeight) : "", _drawable.HasGoodSignatureQuality); };
        var clear=new Button { AutomationId="SignatureClearButton", ImageSource="ui_trash2_normal.png", Text=clearText, BackgroundColor=Color.FromArgb("#E9EEF5"), TextColor=Color.FromArgb("#10233E") };
        _clearButton=clear;
        // Clearing drops both strokes and any restored image. It then saves an empty, unapproved
        // draft so a later restore starts blank.
        clear.Clicked += async (_,_) => { if (_completed || _closing || _drawing) return; _drawable.Clear(); _signatureView.Invalidate(); UpdateInkControls(); await SaveInkAsync("", false); };
        UpdateInkControls();
        // Cancel completes with null; CompleteAsync still waits for any pending save before the
        // page closes.
        var cancel=new Button { Text=cancelText, BackgroundColor=Color.FromArgb("#F3F4F6"), TextColor=Color.FromArgb("#374151") }; cancel.Clicked += async (_,_) => await CompleteAsync(null);
        var use=new Button { AutomationId="SignatureUseButton", Text=useText, BackgroundColor=Color.FromArgb("#0F5E8C"), TextColor=Colors.White, FontAttributes=FontAttributes.Bold };
        // Three checks must pass before the page closes: some ink must exist, it must pass the
        // stroke bounding-box check, and the exported PNG must pass the pixel scan. Failing either
        // of the last two shows the quality message.
        use.Clicked += async (_,_) => { if(!_drawable.HasSignature){await DisplayAlert(title,requiredMessage,"OK");return;} if(!_drawable.HasGoodSignatureQuality){await DisplayAlert(title,qualityMessage,"OK");return;} var ink=_drawable.ExportPngBase64(ExportWidth,ExportHeight); if(!SignaturePngLooksValid(ink)){await DisplayAlert(title,qualityMessage,"OK");return;} await CompleteAsync(ink); };
        // Without comfort options, both comfort flags default to false.
        Content=CreateTabletSigningSurface(title,signerName,documentName,departmentName,signingDay,confirmationText,documentPreview,clear,_undoButton,cancel,use,comfortOptions??new(false,false),languageCode); }
    /// <summary>
    /// Finishes exactly once via TrySet calls; continuations run asynchronously so awaiting code
    /// does not resume inside UI event handlers.
    /// </summary>
    public Task<string?> Completion => _completion.Task;
    /// <summary>
    /// _inkSaveTask is the tail of the save chain. _drawing is set while a finger is down. _closing
    /// marks a close in progress. _completed means the result is being or has been delivered.
    /// _externallyDismissed records that the page vanished while a close was awaiting saves.
    /// </summary>
    private readonly SignaturePadDrawable _drawable=new(); private readonly GraphicsView _signatureView; private readonly TaskCompletionSource<string?> _completion=new(TaskCreationOptions.RunContinuationsAsynchronously); private readonly Button _thinButton, _normalButton, _thickButton, _undoButton, _clearButton; private Task _inkSaveTask=Task.CompletedTask; private bool _drawing, _closing, _externallyDismissed, _completed;
    private readonly Func<string, Task>? _saveInk;
    private readonly Func<string,bool,Task>? _saveDraftInk;
    private readonly Label _saveError;
    /// <summary>
    /// If the page disappears during CompleteAsync, that method finishes the result. If it
    /// disappears with no close started, input is locked and the result becomes null once the
    /// pending save ends. When CompleteAsync itself pops the page, _completed is already true, so
    /// this does nothing.
    /// </summary>
    protected override void OnDisappearing() { base.OnDisappearing(); if (_closing && !_completed) _externallyDismissed=true; else if (!_completed && !_closing) { _completed=true; _signatureView.IsEnabled=false; UpdateInkControls(); _ = CompleteExternalDismissalAsync(); } }
    /// <summary>
    /// A failed final save surfaces as an exception on Completion rather than a null result.
    /// </summary>
    private async Task CompleteExternalDismissalAsync() { try { await _inkSaveTask; _completion.TrySetResult(null); } catch (Exception ex) { _completion.TrySetException(ex); } }
    /// <summary>
    /// If the last save failed, the current ink is saved once more before waiting on the chain. A
    /// failed save on Use reopens the pad and shows the error instead of closing, so the signature
    /// is not lost. Cancel still closes and reports the failure as an exception. _completed is set
    /// before PopModalAsync so OnDisappearing does not treat the pop as an external dismissal.
    /// </summary>
    private async Task CompleteAsync(string? signatureBase64) { if (_completed || _closing) return; _closing=true; _signatureView.IsEnabled=false; UpdateInkControls(); Exception? saveFailure=null; try { if (_inkSaveTask.IsFaulted) await SaveInkAsync(_drawable.HasSignature ? _drawable.ExportPngBase64(ExportWidth,ExportHeight) : "", _drawable.HasGoodSignatureQuality); await _inkSaveTask; } catch (Exception ex) { saveFailure=ex; } if (_externallyDismissed) { _completed=true; if (saveFailure!=null) _completion.TrySetException(saveFailure); else _completion.TrySetResult(null); return; } if (saveFailure!=null && signatureBase64!=null) { _closing=false; _signatureView.IsEnabled=true; UpdateInkControls(); _saveError.IsVisible=true; return; } _completed=true; try { await Navigation.PopModalAsync(); if (saveFailure!=null) _completion.TrySetException(saveFailure); else _completion.TrySetResult(signatureBase64); } catch (Exception ex) { _completion.TrySetException(ex); } }
    /// <summary>
    /// The drawing flag disables undo and clear while a stroke is in progress.
    /// </summary>
    private void OnStartInteraction(object? sender, TouchEventArgs e) { if (_completed || _closing) return; _drawing=true; UpdateInkControls(); SetSignatureTouchOwnership(true); if (TryGetPoint(e,out var p)) { _drawable.StartStroke(p); _signatureView.Invalidate(); } }
    private void OnDragInteraction(object? sender, TouchEventArgs e) { if (_completed || _closing) return; if (TryGetPoint(e,out var p)) { _drawable.AddPoint(p); _signatureView.Invalidate(); } }
    /// <summary>
    /// A stroke only triggers a save when the pad has a signature, meaning some stroke has two or
    /// more points. A lone tap becomes two points in EndStroke, so it counts.
    /// </summary>
    private async void OnEndInteraction(object? sender, TouchEventArgs e) { if (_completed || _closing) return; _drawing=false; SetSignatureTouchOwnership(false); if (TryGetPoint(e,out var p)) _drawable.AddPoint(p); _drawable.EndStroke(); _signatureView.Invalidate(); UpdateInkControls(); if(_drawable.HasSignature) await SaveInkAsync(_drawable.ExportPngBase64(ExportWidth,ExportHeight),_drawable.HasGoodSignatureQuality); }
    /// <summary>
    /// A cancelled touch keeps the partial stroke but does not save it; the next completed stroke,
    /// undo or clear saves it.
    /// </summary>
    private void OnCancelInteraction(object? sender, EventArgs e) { _drawing=false; SetSignatureTouchOwnership(false); _drawable.EndStroke(); _signatureView.Invalidate(); UpdateInkControls(); }
    /// <summary>
    /// Undo needs at least one stroke, since a restored image cannot be undone. Clear needs any
    /// ink, including a restored image.
    /// </summary>
    private void UpdateInkControls() { _undoButton.IsEnabled=!_completed && !_closing && !_drawing && _drawable.CanUndo; _clearButton.IsEnabled=!_completed && !_closing && !_drawing && _drawable.HasSignature; }
    /// <summary>
    /// Only the most recent save controls the error label. An older save finishing late will not
    /// hide or show it after a newer save has been queued.
    /// </summary>
    private async Task SaveInkAsync(string ink, bool qualityApproved=true) { if(_saveInk is null && _saveDraftInk is null) return; var pending = _inkSaveTask = SaveAfterAsync(_inkSaveTask, ink, qualityApproved); try { await pending; if (ReferenceEquals(_inkSaveTask,pending)) _saveError.IsVisible=false; } catch (Exception) { if (ReferenceEquals(_inkSaveTask,pending)) _saveError.IsVisible=true; } }
    /// <summary>
    /// Waits for the previous save but ignores its failure, so one failed save does not block the
    /// ones after it. The draft callback, which also receives the quality flag, takes priority over
    /// the plain one.
    /// </summary>
    private async Task SaveAfterAsync(Task previous, string ink, bool qualityApproved) { try { await previous; } catch (Exception) { } if (_saveDraftInk is not null) await _saveDraftInk(ink,qualityApproved); else await _saveInk!(ink); }
    private void SetSignatureTouchOwnership(bool drawing) { }
    /// <summary>
    /// Only the first touch is used, so extra fingers are ignored.
    /// </summary>
    private static bool TryGetPoint(TouchEventArgs e, out PointF point) { if (e.Touches.Length>0) { point=e.Touches[0]; return true; } point=default; return false; }
    /// <summary>
    /// Checks the image itself, not the stroke data: it must decode and have enough dark, visible
    /// pixels without being mostly ink.
    /// </summary>
    private static bool SignaturePngLooksValid(string signatureBase64)
    {
        try
        {
            using var bitmap=SkiaSharp.SKBitmap.Decode(Convert.FromBase64String(signatureBase64));
            if(bitmap is null || bitmap.Width<=0 || bitmap.Height<=0)return false;
            var ink=0; var total=bitmap.Width*bitmap.Height;
            // A pixel counts as ink when its alpha is above 16 and at least one channel is below
            // 245, so near-white and transparent pixels are ignored.
            for(var y=0;y<bitmap.Height;y++)for(var x=0;x<bitmap.Width;x++){var c=bitmap.GetPixel(x,y);if(c.Alpha>16 && (c.Red<245 || c.Green<245 || c.Blue<245))ink++;}
            // For a 1000 by 360 export there are 360,000 pixels, so valid ink lies between 24 and
            // 215,999 pixels. Decode errors or bad base64 fall through to false.
            return ink>=24 && ink<total*.6;
        }catch{return false;}
    }
    /// <summary>
    /// Pen width applies to the whole drawable, so changing it redraws every existing stroke at the
    /// new width.
    /// </summary>
    private Button CreateStrokeButton(string text,float width) { var x=new Button { Text=text, CornerRadius=6, Padding=new Thickness(12,6), MinimumHeightRequest=44, BackgroundColor=Color.FromArgb("#E9EEF5"), TextColor=Color.FromArgb("#10233E") }; x.Clicked += (_,_)=>{_drawable.StrokeWidth=width;UpdateStrokeButtons();_signatureView.Invalidate();}; return x; }
    /// <summary>
    /// The 0.1 tolerance avoids exact float equality; a width matching none of the three leaves
    /// every button unselected.
    /// </summary>
    private void UpdateStrokeButtons() { SetStrokeButtonState(_thinButton,Math.Abs(_drawable.StrokeWidth-4)<.1f); SetStrokeButtonState(_normalButton,Math.Abs(_drawable.StrokeWidth-7)<.1f); SetStrokeButtonState(_thickButton,Math.Abs(_drawable.StrokeWidth-11)<.1f); }
    private static void SetStrokeButtonState(Button button,bool selected) { button.BackgroundColor=selected ? Color.FromArgb("#0F5E8C") : Color.FromArgb("#E9EEF5"); button.TextColor=selected ? Colors.White : Color.FromArgb("#10233E"); }
    private SigningSurface? _signingSurface;
    public void UpdateSigningViewport(SigningViewport viewport) => _signingSurface?.Apply(viewport);
    public void ApplySigningComfort(SigningComfortOptions options) => _signingSurface?.ApplyComfort(options);
    /// <summary>
    /// The pen-width and view buttons open action sheets whose cancel label is the back button's
    /// text. A pen-width choice is replayed through SendClicked on the matching stroke button,
    /// which is never placed in the layout, so its click handler still sets the width. The Document
    /// choice is offered only when a preview was given. The surface is stored so the viewport and
    /// comfort methods above can forward to it; before this runs they do nothing.
    /// </summary>
    private View CreateTabletSigningSurface(string title,string name,string filename,string department,string day,string confirmation,View? preview,Button clear,Button undo,Button back,Button next,SigningComfortOptions options,string languageCode) { void Icon(Button button,string icon,string description){button.SetSigningTheme(Button.ImageSourceProperty,ImageSource.FromFile(icon+"_normal.png"),ImageSource.FromFile(icon+"_white.png"));SemanticProperties.SetDescription(button,description);ToolTipProperties.SetText(button,description);} Icon(clear,"ui_trash2",clear.Text);Icon(undo,"ui_undo2",SemanticProperties.GetDescription(undo)); var width=new Button{AutomationId="SigningPenWidth"};Icon(width,"ui_pen_line",_normalButton.Text);width.Clicked+=async(_,_)=>{var choice=await DisplayActionSheet(title,back.Text,null,_thinButton.Text,_normalButton.Text,_thickButton.Text);if(choice==_thinButton.Text)_thinButton.SendClicked();else if(choice==_normalButton.Text)_normalButton.SendClicked();else if(choice==_thickButton.Text)_thickButton.SendClicked();}; var interfaceText=SigningInterfaceText.For(languageCode);var view=new Button{AutomationId="SigningViewMenu"};Icon(view,"ui_files",interfaceText.Document+" / "+interfaceText.Details);view.Clicked+=async(_,_)=>{var choices=preview is null?new[]{interfaceText.Signature,interfaceText.Details}:new[]{interfaceText.Signature,interfaceText.Document,interfaceText.Details};var choice=await DisplayActionSheet(title,back.Text,null,choices);if(choice==interfaceText.Signature)_signingSurface?.Show(SigningSurfaceView.Signature);else if(choice==interfaceText.Document)_signingSurface?.Show(SigningSurfaceView.Document);else if(choice==interfaceText.Details)_signingSurface?.Show(SigningSurfaceView.Details);};return _signingSurface=new SigningSurface(title,name,filename,department,day,confirmation,_signatureView,_saveError,preview,undo,clear,width,view,back,next,options); }
    /// <summary>
    /// Keeps strokes in ink coordinates. On-screen points are mapped through _viewOffset and
    /// _viewScale, which fit the ink area into the current canvas.
    /// </summary>
    private sealed class SignaturePadDrawable : IDrawable
    {
        private const float QualityReferenceHeight = 300f;
        private readonly List<List<PointF>> _strokes = [];
        /// <summary>
        /// _canvasSize is the latest on-screen size. _inkCanvasSize is the coordinate space the ink
        /// was drawn in, fixed once ink exists.
        /// </summary>
        private SizeF _canvasSize = new(ExportWidth,360), _inkCanvasSize=new(ExportWidth,360);
        private bool _hasCanvasLayout;
        private PointF _viewOffset;
        private float _viewScale=1, _minimumInkWidth, _minimumInkHeight;
        private byte[]? _restoredBytes;
        private Microsoft.Maui.Graphics.IImage? _restoredImage;
        public float StrokeWidth { get; set; } = 7;
        public bool RestoredInkQualityApproved { get; set; } = true;
        public void Restore(string? ink) => RestoreDraft(ink,true);
        /// <summary>
        /// The approval flag is stored even if the ink is then rejected. An unapproved draft must
        /// be exactly the export size; an approved one must pass the pixel scan. Empty input, input
        /// over 2,000,000 characters, or undecodable input leaves the pad blank.
        /// </summary>
        public void RestoreDraft(string? ink,bool qualityApproved)
        {
            RestoredInkQualityApproved=qualityApproved;
            if (string.IsNullOrWhiteSpace(ink) || ink.Length > 2_000_000) return;
            try {
                var bytes = Convert.FromBase64String(ink);
                using var codec=SkiaSharp.SKCodec.Create(new MemoryStream(bytes));
                if (codec is null || (!qualityApproved && (codec.Info.Width!=ExportWidth || codec.Info.Height!=ExportHeight))) return;
                if(qualityApproved && !SignaturePngLooksValid(ink))return;
                _restoredBytes=bytes;
                _restoredImage=Microsoft.Maui.Graphics.Platform.PlatformImage.FromStream(new MemoryStream(bytes),Microsoft.Maui.Graphics.ImageFormat.Png);
            } catch (Exception ex) when (ex is FormatException or ArgumentException or IOException) { }
        }
        /// <summary>
        /// A stroke counts only if it has at least two points, which EndStroke ensures for taps.
        /// </summary>
        public bool HasSignature => _restoredBytes is not null || _strokes.Any(stroke => stroke.Count > 1);
        public bool CanUndo => _strokes.Count > 0;
        /// <summary>
        /// Once everything is undone and no restored image remains, the view is reset to the
        /// current canvas size at scale 1.
        /// </summary>
        public bool UndoLastStroke() { if (!CanUndo) return false; _strokes.RemoveAt(_strokes.Count - 1); if (_strokes.Count == 0 && _restoredImage is null) UpdateCanvasSize(_canvasSize); return true; }
        public bool HasGoodSignatureQuality
        {
            get
            {
                // A restored draft that was approved counts as good even with no new strokes. An
                // unapproved draft needs new strokes of its own, since only stroke points are
                // measured.
                if(_restoredBytes!=null && RestoredInkQualityApproved)return true;
                var points=_strokes.SelectMany(stroke=>stroke).ToArray();
                if(points.Length<8)return false;
                var inkWidth=points.Max(p=>p.X)-points.Min(p=>p.X);
                var inkHeight=points.Max(p=>p.Y)-points.Min(p=>p.Y);
                // Example: with a first stroke on an 800 by 300 canvas at scale 1, the minimum
                // width is max(48, 96) = 96 and the minimum height is max(14, 15) = 15, so ink at
                // least 96 by 15 units with 8 or more points passes.
                return inkWidth>=_minimumInkWidth && inkHeight>=_minimumInkHeight;
            }
        }
        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            // Each paint re-measures the view, so a layout change refits existing ink before it is
            // drawn.
            UpdateCanvasSize(new(Math.Max(1, dirtyRect.Width), Math.Max(1, dirtyRect.Height))); canvas.FillColor = Colors.White; canvas.FillRectangle(dirtyRect);
            canvas.SaveState();
            try {
                canvas.Translate(_viewOffset.X,_viewOffset.Y); canvas.Scale(_viewScale,_viewScale);
                if (_restoredImage is not null) { var frame=RestoredFrame(); canvas.DrawImage(_restoredImage,frame.X,frame.Y,frame.Width,frame.Height); }
                // The drawn line is 0.55 times the pen width, never below 2: 4 gives 2.2, 7 gives
                // 3.85 and 11 gives 6.05.
                canvas.StrokeColor = Color.FromArgb("#121826"); canvas.StrokeSize = Math.Max(2,StrokeWidth*.55f); canvas.StrokeLineCap = LineCap.Round; canvas.StrokeLineJoin = LineJoin.Round;
                foreach (var stroke in _strokes) DrawStroke(canvas, stroke);
            }
            finally { canvas.RestoreState(); }
        }
        /// <summary>
        /// The quality minimums are fixed on the first stroke, from the canvas size at that moment,
        /// and divided by the view scale so they are in ink units.
        /// </summary>
        public void StartStroke(PointF point) { UpdateCanvasSize(_canvasSize); if (_strokes.Count==0) { _minimumInkWidth=Math.Max(48,_canvasSize.Width*.12f)/_viewScale; _minimumInkHeight=Math.Max(14,Math.Min(QualityReferenceHeight,_canvasSize.Height)*.05f)/_viewScale; } _strokes.Add([ToInkPoint(point)]); }
        /// <summary>
        /// A drag with no stroke yet begins one, so a missed start event still records ink.
        /// </summary>
        public void AddPoint(PointF point) { if (_strokes.Count == 0) StartStroke(point); else _strokes[^1].Add(ToInkPoint(point)); }
        /// <summary>
        /// A single-point stroke is doubled so it draws as a dot and counts as a signature.
        /// </summary>
        public void EndStroke() { if (_strokes.Count > 0) { var stroke = _strokes[^1]; if (stroke.Count == 1) stroke.Add(stroke[0]); } }
        /// <summary>
        /// Resets the ink space to the current canvas so the next stroke maps one to one.
        /// </summary>
        public void Clear() { _strokes.Clear(); _restoredBytes=null;_restoredImage?.Dispose();_restoredImage=null;_inkCanvasSize=_canvasSize;_viewScale=1;_viewOffset=default; }
        private PointF ToInkPoint(PointF point) => new((point.X - _viewOffset.X) / _viewScale, (point.Y - _viewOffset.Y) / _viewScale);
        private void UpdateCanvasSize(SizeF size)
        {
            // With no layout yet, or no ink, the ink space simply follows the canvas. Once ink
            // exists, the ink space stays fixed and only the view transform changes.
            if (!_hasCanvasLayout || (_strokes.Count == 0 && _restoredImage is null)) { _canvasSize=_inkCanvasSize=size; _hasCanvasLayout=true;_viewScale=1;_viewOffset=default; return; }
            // An unchanged size keeps the current transform, which is why StartStroke can call
            // this without disturbing existing ink.
            if (_canvasSize.Equals(size)) return;
            _canvasSize=size;
            var minX=0f;var minY=0f;var maxX=_inkCanvasSize.Width;var maxY=_inkCanvasSize.Height;
            var radius=Math.Max(2,StrokeWidth*.55f)/2;
            foreach (var p in _strokes.SelectMany(stroke=>stroke)) { minX=Math.Min(minX,p.X-radius);minY=Math.Min(minY,p.Y-radius);maxX=Math.Max(maxX,p.X+radius);maxY=Math.Max(maxY,p.Y+radius); }
            // Fits the ink space, plus any stroke that reaches past it, into the new size and
            // centres it. Example: a 1000 by 360 ink space in a 500 by 360 canvas gives scale 0.5,
            // x offset 0 and y offset 90.
            _viewScale=Math.Min(size.Width/(maxX-minX),size.Height/(maxY-minY));
            _viewOffset=new((size.Width-(maxX-minX)*_viewScale)/2-minX*_viewScale,(size.Height-(maxY-minY)*_viewScale)/2-minY*_viewScale);
        }
        public string ExportPngBase64(int width, int height)
        {
            var strokes = _strokes.Where(stroke => stroke.Count > 1).ToArray();
            // An unedited restore is returned byte for byte instead of being re-rendered.
            if (_restoredBytes is not null && strokes.Length==0) return Convert.ToBase64String(_restoredBytes);
            using var bitmap = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(width, height, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul));
            using var canvas = new SkiaSharp.SKCanvas(bitmap); canvas.Clear(SkiaSharp.SKColors.Transparent);
            var inkPoints=strokes.SelectMany(stroke=>stroke).ToArray();
            // The bounds start empty when there are no strokes, so the restored frame alone can
            // set them.
            if (inkPoints.Length>0 || _restoredBytes is not null) { float minX=inkPoints.Length>0?inkPoints.Min(p=>p.X):float.PositiveInfinity,minY=inkPoints.Length>0?inkPoints.Min(p=>p.Y):float.PositiveInfinity,maxX=inkPoints.Length>0?inkPoints.Max(p=>p.X):float.NegativeInfinity,maxY=inkPoints.Length>0?inkPoints.Max(p=>p.Y):float.NegativeInfinity; var restoredFrame=RestoredFrame(); if(_restoredBytes is not null){minX=Math.Min(minX,restoredFrame.Left);minY=Math.Min(minY,restoredFrame.Top);maxX=Math.Max(maxX,restoredFrame.Right);maxY=Math.Max(maxY,restoredFrame.Bottom);}
                var inkRadius=Math.Max(2,StrokeWidth*.55f);minX-=inkRadius/2;minY-=inkRadius/2;maxX+=inkRadius/2;maxY+=inkRadius/2;
                // Ink is scaled to fill the image with a 12-pixel margin on every side, so small
                // signatures are enlarged. Example: 200 by 50 units of ink in 1000 by 360 gives
                // min(4.88, 6.72) = 4.88.
                var scale = Math.Min((width - 24) / (maxX - minX), (height - 24) / (maxY - minY));
                var offsetX = (width - (maxX - minX) * scale) / 2 - minX * scale; var offsetY = (height - (maxY - minY) * scale) / 2 - minY * scale;
                canvas.Translate(offsetX,offsetY); canvas.Scale(scale);
                if (_restoredBytes is not null) { using var restoredBitmap=SkiaSharp.SKBitmap.Decode(_restoredBytes); canvas.DrawBitmap(restoredBitmap,new SkiaSharp.SKRect(restoredFrame.Left,restoredFrame.Top,restoredFrame.Right,restoredFrame.Bottom)); }
                using var paint = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.Black, StrokeWidth = Math.Max(2, StrokeWidth * .55f), StrokeCap = SkiaSharp.SKStrokeCap.Round, StrokeJoin = SkiaSharp.SKStrokeJoin.Round, Style = SkiaSharp.SKPaintStyle.Stroke, IsAntialias = true };
                // Strokes are drawn in black on a transparent background. Because of the canvas
                // scale, line width grows with the ink. With no ink and no restore, the result is
                // an empty transparent PNG.
                foreach (var stroke in strokes) { using var path = new SkiaSharp.SKPath(); path.MoveTo(stroke[0].X, stroke[0].Y); foreach (var point in stroke.Skip(1)) path.LineTo(point.X, point.Y); canvas.DrawPath(path, paint); }
            }
            using var image = SkiaSharp.SKImage.FromBitmap(bitmap); using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            return Convert.ToBase64String(data.ToArray());
        }
        /// <summary>
        /// Fits the restored image into the ink space, keeping its aspect ratio and centring it.
        /// Export and Draw both use this frame so it lines up with the strokes.
        /// </summary>
        private RectF RestoredFrame() { if(_restoredImage is null) return RectF.Zero; var scale=Math.Min(_inkCanvasSize.Width/_restoredImage.Width,_inkCanvasSize.Height/_restoredImage.Height); var width=_restoredImage.Width*scale;var height=_restoredImage.Height*scale;return new((_inkCanvasSize.Width-width)/2,(_inkCanvasSize.Height-height)/2,width,height); }
        private static void DrawStroke(ICanvas canvas, IReadOnlyList<PointF> stroke) { if (stroke.Count == 0) return; var path = new PathF(); path.MoveTo(stroke[0]); foreach (var point in stroke.Skip(1)) path.LineTo(point); canvas.DrawPath(path); }
    }
}
