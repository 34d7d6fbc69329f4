/*
 * Builds the signing screen as a three-row grid of header, body and footer, and rearranges it when
 * the viewport, the comfort options or the chosen view change. All rearranging runs through Apply.
 * Apply asks SigningLayoutPolicy for sizes, then resizes the buttons and places the signing column
 * beside or below the preview. It also shows or hides the details, the pad and the preview. Show,
 * ApplyComfort and the save-error handler only change _view or _options and then call Apply again
 * with the stored _viewport.
 */
using Grid = Microsoft.Maui.Controls.Grid;
using Button = Microsoft.Maui.Controls.Button;
using Label = Microsoft.Maui.Controls.Label;
using Border = Microsoft.Maui.Controls.Border;
using Colors = Microsoft.Maui.Graphics.Colors;
using LANBEVIA.App.Services;

namespace LANBEVIA.App;

public sealed class SigningSurface : Grid
{
    readonly Grid _body,_signing,_footer,_toolbar;
    readonly Border _pad;
    readonly ScrollView _metadata;
    readonly Label _header;
    readonly ContentView _preview;
    readonly Button[] _tools;
    readonly Button _back,_confirm;
    readonly bool _hasPreview;
    /// <summary>
    /// Starting viewport for the constructor's first Apply. Any later Apply call with a positive
    /// size replaces it, and Show and ApplyComfort reuse whatever was stored last.
    /// </summary>
    SigningViewport _viewport = new(360,800,1,new(),0);
    SigningComfortOptions _options;
    SigningSurfaceView _view;

    public SigningSurface(string title,string name,string filename,string department,string day,string confirmation,GraphicsView canvas,
        Label saveError,View? preview,Button undo,Button clear,Button pen,Button views,Button back,Button confirm,SigningComfortOptions options)
    {
        _body=new(); _signing=new(); _footer=new Grid{AutomationId="SigningFooter"}; _toolbar=new Grid{AutomationId="SigningToolbar"}; _options=options;
        // The preview may be null, and _hasPreview records that so Show can refuse the Document
        // view and Apply can keep the preview hidden beside the pad.
        _hasPreview=preview is not null; _preview=new ContentView{Content=preview,AutomationId="SigningDocumentPreview"};
        _back=back; _confirm=confirm; _tools=[undo,clear,pen,views];
        AutomationId="SigningSurface";
        RowDefinitions.Add(new(GridLength.Auto));RowDefinitions.Add(new(GridLength.Star));RowDefinitions.Add(new(GridLength.Auto));
        _header=Copy(string.IsNullOrWhiteSpace(filename)?title:filename,16,true); _header.MaxLines=2;
        _header.SetSigningTheme(Label.TextColorProperty,Color.FromArgb("#26343D"),Color.FromArgb("#EDF2F5")); Add(_header);
        this.Add(_body,0,1);this.Add(_footer,0,2);
        // The second row and second column start at zero size, so the preview and the signing area
        // share cell (0,0) until Apply opens one of them for a stacked or side-by-side signature
        // layout.
        _body.RowDefinitions.Add(new(GridLength.Star));_body.RowDefinitions.Add(new(0));
        _body.ColumnDefinitions.Add(new(GridLength.Star));_body.ColumnDefinitions.Add(new(0));
        _body.Add(_preview);_body.Add(_signing);
        _signing.RowDefinitions.Add(new(GridLength.Auto));_signing.RowDefinitions.Add(new(GridLength.Auto));_signing.RowDefinitions.Add(new(GridLength.Star));
        var signer=Copy(name,17,true);signer.AutomationId="SignatureSignerName";signer.HorizontalTextAlignment=TextAlignment.Center;
        _metadata=new ScrollView{AutomationId="SigningDetails",Content=new VerticalStackLayout{Spacing=8,Children={signer,Copy(department+" / "+day,12,false),
            new Label{Text=confirmation,FontSize=13,FontAutoScalingEnabled=true,LineBreakMode=LineBreakMode.WordWrap,AutomationId="SignatureConfirmationReadOnly"},saveError}}};
        // Gives every metadata label except saveError the normal text colours; saveError gets its
        // own error colours on the next step.
        foreach(var item in ((VerticalStackLayout)_metadata.Content).Children.OfType<Label>().Where(label=>!ReferenceEquals(label,saveError)))
            item.SetSigningTheme(Label.TextColorProperty,Color.FromArgb("#26343D"),Color.FromArgb("#EDF2F5"));
        saveError.SetSigningTheme(Label.TextColorProperty,Color.FromArgb("#A5291F"),Color.FromArgb("#FFC1BA"));
        canvas.MinimumHeightRequest=0;canvas.Margin=0;
        _pad=new Border{AutomationId="SigningPad",Content=canvas,BackgroundColor=Colors.White,StrokeShape=new Microsoft.Maui.Controls.Shapes.RoundRectangle{CornerRadius=6}};
        _pad.SetSigningTheme(Border.StrokeProperty,Color.FromArgb("#475B69"),Color.FromArgb("#CEDAE1"));
        _signing.Add(_metadata);_signing.Add(_toolbar,0,1);_signing.Add(_pad,0,2);
        for(int i=0;i<_tools.Length;i++){_toolbar.ColumnDefinitions.Add(new(GridLength.Star));_toolbar.Add(_tools[i],i,0);}
        _footer.ColumnDefinitions.Add(new(GridLength.Star));_footer.ColumnDefinitions.Add(new(GridLength.Star));_footer.Add(back);_footer.Add(confirm,1,0);
        back.AutomationId="SignatureBackButton"; clear.Text="";
        foreach(var button in _tools.Concat([back,confirm])){button.FontFamily="Manrope";button.FontSize=14;button.FontAutoScalingEnabled=true;button.CornerRadius=4;button.LineBreakMode=LineBreakMode.WordWrap;
            button.HorizontalOptions=LayoutOptions.Fill;button.Margin=0d;}
        foreach(var button in _tools){button.BackgroundColor=Colors.Transparent;button.BorderWidth=1;button.SetSigningTheme(Button.BorderColorProperty,Color.FromArgb("#788996"),Color.FromArgb("#A3B2BD"));}
        back.BorderWidth=1;back.SetSigningTheme(BackgroundColorProperty,Colors.White,Color.FromArgb("#252E35"));back.SetSigningTheme(Button.TextColorProperty,Color.FromArgb("#20282E"),Colors.White);back.SetSigningTheme(Button.BorderColorProperty,Color.FromArgb("#788996"),Color.FromArgb("#A3B2BD"));confirm.BackgroundColor=Color.FromArgb("#1759AE");confirm.TextColor=Colors.White;
        this.SetSigningTheme(BackgroundColorProperty,Color.FromArgb("#F3F6F8"),Color.FromArgb("#181E23"));
        // The error label sits inside the metadata panel, which may be hidden or height-capped in
        // other views, so a newly visible error switches the surface to the Details view.
        saveError.PropertyChanged+=(_,args)=>{if(args.PropertyName==nameof(IsVisible)&&saveError.IsVisible)Show(SigningSurfaceView.Details);};
        // Lays out once with the starting viewport, then passes this surface and Apply to a
        // SigningViewportMonitor.
        Apply(_viewport); new SigningViewportMonitor(this,Apply);
    }

    static Label Copy(string text,double font,bool bold=false)=>new(){Text=text,FontFamily=bold?"ManropeBold":"Manrope",FontSize=font,FontAutoScalingEnabled=true,LineBreakMode=LineBreakMode.WordWrap,VerticalTextAlignment=TextAlignment.Center};

    public void ApplyComfort(SigningComfortOptions options)
    {
        _options=options; Apply(_viewport);
    }
    public void Show(SigningSurfaceView view)
    {
        // A Document request without a preview falls back to Signature, so the surface never shows
        // an empty preview area.
        _view= view==SigningSurfaceView.Document && !_hasPreview ? SigningSurfaceView.Signature : view;
        Apply(_viewport);
    }
    public void Apply(SigningViewport viewport)
    {
        // Zero or negative sizes return before _viewport is stored, so the last valid viewport
        // stays in use.
        if(viewport.Width<=0||viewport.Height<=0)return;
        // The last argument is the longer footer label length, but at least 12. For example,
        // "Back" and "Confirm signature" give 17, and two short labels give 12.
        var layout=SigningLayoutPolicy.Calculate(viewport,_options.WorksiteTouch,_hasPreview,Math.Max(12,Math.Max(_back.Text?.Length??0,_confirm.Text?.Length??0)));
        _viewport=viewport; Padding=layout.Padding; RowSpacing=layout.Spacing; _header.IsVisible=layout.HeaderHeight>0;_header.HeightRequest=layout.HeaderHeight;RowDefinitions[0].Height=layout.HeaderHeight;
        _footer.HeightRequest=layout.FooterHeight;_footer.ColumnSpacing=layout.Spacing;
        foreach(var button in _tools.Concat([_back,_confirm])){
            var isTool=_tools.Contains(button);
            button.HeightRequest=button.MinimumHeightRequest=isTool?layout.ControlHeight:layout.FooterHeight;button.MinimumWidthRequest=layout.TargetSize;
            // Tool padding keeps 24 units of content inside the control height: a ControlHeight of
            // 48 gives 12 on every side. Footer buttons get a fixed horizontal padding of 12
            // instead. A WidthRequest of -1 clears any fixed width, so Fill and
            // MinimumWidthRequest decide the width.
            button.WidthRequest=-1;button.Padding=isTool?new((layout.ControlHeight-24)/2):new(12,0);button.BorderWidth=_options.WorksiteTouch?2:1;
        }
        _toolbar.ColumnSpacing=layout.Spacing;
        _toolbar.HeightRequest=layout.ControlHeight;
        _signing.RowSpacing=layout.Spacing;
        var signature=_view==SigningSurfaceView.Signature;var details=_view==SigningSurfaceView.Details;var document=_view==SigningSurfaceView.Document;
        // The extra body row or column opens only in the Signature view. In the Details and
        // Document views the body collapses to a single star cell.
        _body.RowSpacing=signature&&layout.Mode==SigningLayoutMode.Stacked?layout.Spacing:0;
        _body.ColumnSpacing=signature&&layout.Mode==SigningLayoutMode.SideBySide?layout.Spacing:0;
        _body.RowDefinitions[0].Height=signature&&layout.Mode==SigningLayoutMode.Stacked?new(layout.PreviewHeight):GridLength.Star;
        _body.RowDefinitions[1].Height=signature&&layout.Mode==SigningLayoutMode.Stacked?GridLength.Star:new(0);
        _body.ColumnDefinitions[1].Width=signature&&layout.Mode==SigningLayoutMode.SideBySide?new(layout.SigningWidth):new(0);
        // The signing grid moves to row 1 when stacked or to column 1 when side by side. Otherwise
        // it returns to cell (0,0).
        SetRow((BindableObject)_signing,signature&&layout.Mode==SigningLayoutMode.Stacked?1:0);SetColumn((BindableObject)_signing,signature&&layout.Mode==SigningLayoutMode.SideBySide?1:0);
        // In the Document view the preview moves into signing row 2, the pad's row, while the pad
        // is hidden. Otherwise it returns to body cell (0,0). In the Signature view it shows only
        // when a preview exists and the mode is not the enum's default value.
        Place(_preview,document?_signing:_body,document?2:0);_preview.IsVisible=document||(signature&&layout.Mode!=default(SigningLayoutMode)&&_hasPreview);
        double padHeight=Math.Min(160,layout.PadHeight);
        // The pad's minimum height is capped at 160, and the rest of PadHeight is added to the
        // details cap. For example, MetadataHeight 80 and PadHeight 300 give padHeight 160 and
        // detailsMax 220. A MetadataHeight of 0 gives a cap of 0.
        double detailsMax=layout.MetadataHeight>0 ? layout.MetadataHeight+layout.PadHeight-padHeight : 0;
        _metadata.IsVisible=details||(signature&&layout.MetadataHeight>0);
        _metadata.MaximumHeightRequest=details ? double.PositiveInfinity : detailsMax;
        // The Details view gives the metadata all remaining height and collapses the pad row. The
        // Signature view uses an auto-height row only when the policy reserved metadata height.
        _signing.RowDefinitions[0].Height=details ? GridLength.Star : signature&&layout.MetadataHeight>0 ? GridLength.Auto : new(0);
        _signing.RowDefinitions[1].Height=layout.ControlHeight;_signing.RowDefinitions[2].Height=details ? new(0) : GridLength.Star;
        _pad.IsVisible=signature;_pad.MinimumHeightRequest=signature?padHeight:0;_pad.StrokeThickness=_options.WorksiteTouch?2:1;
    }
    static void Place(View view,Grid parent,int row)
    {
        // Reparents only when the parent differs, removing the view from its old layout first
        // because a view can have just one parent. The column is always reset to 0.
        if(!ReferenceEquals(view.Parent,parent)){if(view.Parent is Layout old)old.Children.Remove(view);parent.Add(view);}SetRow(view,row);SetColumn(view,0);
    }
}
