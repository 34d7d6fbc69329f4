/*
 * Shows a modal page where the user picks a department tile color from 24 preset swatches or a
 * spectrum control, with a live preview of the department's icon and name on that color. When the
 * spectrum reports a color change, the preview is repainted and the matching swatch is
 * highlighted. The caller awaits Result: Save yields the spectrum's hex, Reset an empty string,
 * and Cancel null. Leaving the page any other way also yields null. CloseAsync pops the modal
 * before completing the task, and a shared flag stops repeat clicks or the disappearing handler
 * from replacing the first outcome.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Shapes;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using System.Collections.Generic;
using System.Threading.Tasks;
using Color = Microsoft.Maui.Graphics.Color;

namespace LANBEVIA.App;

/// <summary>
/// Modal picker. The swatches act as presets on top of the spectrum.
/// </summary>
public sealed class DepartmentTileColorPickerPage : ContentPage
{
	/// <summary>
	/// Continuations run asynchronously, so code awaiting Result does not run inline inside
	/// TrySetResult while the page is still being popped.
	/// </summary>
	private readonly TaskCompletionSource<string?> _completion =
		new(TaskCreationOptions.RunContinuationsAsynchronously);
	/// <summary>
	/// Set when a button starts closing the page, so later clicks are ignored and OnDisappearing
	/// knows a result is already on its way.
	/// </summary>
	private bool _closing;

	public Task<string?> Result => _completion.Task;

	public DepartmentTileColorPickerPage(
		string title,
		string department,
		string? selected,
		DepartmentIconKind icon,
		string language,
		bool lightMode)
	{
		Title = title;
		BackgroundColor = Color.FromArgb(lightMode ? "#FFFFFF" : "#243141");
		var text = Color.FromArgb(lightMode ? "#34465F" : "#E6EDF5");

		var layout = new Grid
		{
			Padding = 24,
			RowSpacing = 16,
			MaximumWidthRequest = 680,
			HorizontalOptions = LayoutOptions.Center,
		};
		layout.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
		layout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
		layout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
		layout.RowDefinitions.Add(new RowDefinition(GridLength.Star));
		layout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

		layout.Add(new Label
		{
			Text = title,
			FontSize = 22,
			FontAttributes = FontAttributes.Bold,
			TextColor = text,
		});

		var content = new VerticalStackLayout { Spacing = 16 };
		// If the stored color does not normalize, the spectrum starts at the theme's neutral
		// background color.
		var spectrum = new DepartmentColorSpectrum
		{
			HexColor = DepartmentTileColorPolicy.TryNormalize(selected) ??
				(lightMode ? "#F8F9FB" : "#243141"),
			LightMode = lightMode,
			HeightRequest = 330,
			MinimumWidthRequest = 280,
			AutomationId = "DepartmentTileColorSpectrum"
		};

		var presets = new Grid { RowSpacing = 8, ColumnSpacing = 8 };
		// Eight columns by three rows give 24 cells, one for each entry in colors.
		for (var c = 0; c < 8; c++)
			presets.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
		for (var r = 0; r < 3; r++)
			presets.RowDefinitions.Add(new RowDefinition(34));

		var colors = new[]
		{
			"#B3261E","#E53935","#EF6C00","#F9A825","#FFE033","#558B2F","#00853E","#00695C",
			"#007C91","#1565C0","#2849A0","#512DA8","#8E24AA","#C2185B","#F8BBD0","#B2DFDB",
			"#BBDEFB","#E1BEE7","#FFFFFF","#ECEFF1","#90A4AE","#546E7A","#323B42","#101820"
		};
		var buttons = new List<Button>();
		for (var i = 0; i < colors.Length; i++)
		{
			var hex = colors[i];
			var swatch = new Button
			{
				BackgroundColor = Color.FromArgb(hex),
				BorderColor = Color.FromArgb("#7D8B99"),
				BorderWidth = 1,
				CornerRadius = 4,
				Padding = 0,
				MinimumWidthRequest = 0,
				MinimumHeightRequest = 0,
				AutomationId = $"DepartmentTileColorPreset{i}"
			};
			ToolTipProperties.SetText(swatch, hex);
			SemanticProperties.SetDescription(swatch, hex);
			// A swatch only sets the spectrum's color, so the spectrum holds the single current
			// choice that Save returns.
			swatch.Clicked += (_, _) => spectrum.HexColor = hex;
			// Index i goes to column i % 8 and row i / 8. For example, index 10 lands in column 2,
			// row 1.
			presets.Add(swatch, i % 8, i / 8);
			buttons.Add(swatch);
		}

		var name = new Label
		{
			Text = department,
			FontSize = 20,
			FontAttributes = FontAttributes.Bold,
			HorizontalTextAlignment = TextAlignment.Center,
			LineBreakMode = LineBreakMode.WordWrap,
		};
		var iconImage = new Image
		{
			Source = DepartmentIconCatalog.Get(icon).ImageSource(lightMode),
			WidthRequest = 76,
			HeightRequest = 76,
			Aspect = Aspect.AspectFit,
		};
		var sample = new Grid
		{
			ColumnSpacing = 16,
			ColumnDefinitions =
			{
				new ColumnDefinition(76),
				new ColumnDefinition(GridLength.Star),
			},
			MinimumHeightRequest = 76,
		};
		sample.Add(iconImage);
		name.VerticalTextAlignment = TextAlignment.Center;
		sample.Add(name, 1, 0);
		var preview = new Border
		{
			AutomationId = "DepartmentTileColorPreview",
			Padding = 12,
			StrokeThickness = 1,
			Stroke = Color.FromArgb("#7D8B99"),
			StrokeShape = new RoundRectangle { CornerRadius = 6 },
			Content = sample
		};
		// The preview background follows the spectrum, and the name's text color comes from the
		// policy's TextFor for that hex. A swatch gets a thick border only when its hex string
		// equals the spectrum's value exactly, which is a case-sensitive match.
		void UpdatePreview()
		{
			preview.BackgroundColor = Color.FromArgb(spectrum.HexColor);
			name.TextColor = Color.FromArgb(DepartmentTileColorPolicy.TextFor(spectrum.HexColor));
			for (var i = 0; i < buttons.Count; i++)
				buttons[i].BorderWidth = colors[i] == spectrum.HexColor ? 3 : 1;
		}
		spectrum.ColorChanged += (_, _) => UpdatePreview();
		// Called once so the preview shows the starting color before any change.
		UpdatePreview();
		layout.Add(preview, 0, 1);
		content.Children.Add(presets);
		content.Children.Add(spectrum);
		layout.Add(new ScrollView { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Always }, 0, 2);

		Button Restyle(Button button, bool primary = false)
		{
			button.BackgroundColor = Color.FromArgb(primary ? "#1565A0" : lightMode ? "#EFF4FF" : "#304D70");
			button.TextColor = primary ? Colors.White : text;
			button.CornerRadius = 4;
			button.HeightRequest = 40;
			button.FontSize = 13;
			button.Padding = new Thickness(8, 0);
			button.MinimumWidthRequest = 0;
			return button;
		}

		var actions = new Grid { ColumnSpacing = 8 };
		actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
		actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
		actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

		// The primary Save button ignores value and returns the spectrum's current hex. Reset
		// passes an empty string and Cancel passes null.
		Button ActionButton(string label, string id, string? value, bool primary = false)
		{
			var button = Restyle(new Button { Text = label, AutomationId = id }, primary);
			button.Clicked += async (_, _) =>
				await CloseAsync(primary ? spectrum.HexColor : value);
			return button;
		}

		// Matches either the full language name or its code. Any other language falls back to
		// English.
		var tr = new System.Func<string, string, string, string>((en, de, hu) =>
			language switch
			{
				"German" or "de" => de,
				"Hungarian" or "hu" => hu,
				_ => en
			});

		actions.Add(ActionButton(tr("Reset", "Zurücksetzen", "Alaphelyzet"),
			"DepartmentTileColorReset", ""));
		actions.Add(ActionButton(tr("Cancel", "Abbrechen", "Mégse"),
			"DepartmentTileColorCancel", null), 1, 0);
		actions.Add(ActionButton(tr("Save", "Speichern", "Mentés"),
			"DepartmentTileColorSave", null, true), 2, 0);
		layout.Add(actions, 0, 3);
		// A width of at least 600 switches the spectrum to its wide layout at 330 high. Narrower
		// layouts get 520.
		layout.SizeChanged += (_, _) =>
		{
			spectrum.WideLayout = layout.Width >= 600;
			spectrum.HeightRequest = spectrum.WideLayout ? 330 : 520;
		};
		Content = layout;
	}

	/// <summary>
	/// _closing is set before popping, so OnDisappearing during the pop does not write null. If the
	/// pop fails, the exception is surfaced through Result.
	/// </summary>
	private async Task CloseAsync(string? color)
	{
		if (_closing)
			return;
		_closing = true;
		try
		{
			await Navigation.PopModalAsync();
			_completion.TrySetResult(color);
		}
		catch (System.Exception ex)
		{
			_completion.TrySetException(ex);
		}
	}

	protected override void OnDisappearing()
	{
		base.OnDisappearing();
		// Covers dismissal without a button. TrySetResult never overwrites a result that is
		// already set.
		if (!_closing)
			_completion.TrySetResult(null);
	}
}
