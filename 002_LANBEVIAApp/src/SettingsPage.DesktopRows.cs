using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using LANBEVIA.Core.Sync;
using LANBEVIA.App.Services;
using System.Text.Json;


namespace LANBEVIA.App;


public sealed partial class SettingsPage : ContentPage
{
	internal static Grid CreateDesktopActionRow(Button button, string? title = null, Label? detail = null)
	{
		// Capture the title before line 34 replaces the button text with the chevron glyph.
		// Otherwise the label, tooltip and screen-reader description would read the glyph.
		title ??= button.Text;

		var titleLabel = new Label
		{
			Text = title,
			FontSize = 13,
			TextColor = TextColor,
			VerticalTextAlignment = TextAlignment.Center,
			LineBreakMode = LineBreakMode.TailTruncation
		};

		button.Text = "\uE76C";
		button.FontFamily = "Segoe MDL2 Assets";
		button.FontSize = 15;
		button.StyleId = "DesktopSettingsCommand";
		button.WidthRequest = button.MinimumWidthRequest = 40;
		button.HeightRequest = button.MinimumHeightRequest = 40;
		button.BorderWidth = 0;
		button.CornerRadius = 4;
		button.BackgroundColor = Colors.Transparent;
		button.HorizontalOptions = LayoutOptions.End;
		button.VerticalOptions = LayoutOptions.Center;
		SemanticProperties.SetDescription(button, title);
		ToolTipProperties.SetText(button, title);

		var row = new Grid
		{
			Padding = new Thickness(12, 5),
			MinimumHeightRequest = 56,
			ColumnSpacing = 16,
			ColumnDefinitions =
			{
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Auto)
			},
			RowDefinitions =
			{
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Auto)
			}
		};
		// With no detail, the title label is placed directly, without an extra stack.
		View labelView = detail is null
			? titleLabel
			: new VerticalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center, Children = { titleLabel, detail } };

		// Tapping the label invokes the button; a pointer recognizer owns the row hover.
		var leadingCommand = new TapGestureRecognizer();
		leadingCommand.Tapped += (_, _) =>
		{
			// A tap on a disabled command's label does nothing, matching the button itself.
			if (button.IsEnabled)
				button.SendClicked();
		};
		labelView.GestureRecognizers.Add(leadingCommand);
		ToolTipProperties.SetText(labelView, title);
		var hover = new PointerGestureRecognizer();
		hover.PointerEntered += (_, _) =>
			row.BackgroundColor = new Services.AppSettingsService().LightModeEnabled
				? Color.FromArgb("#F2F5F9")
				: Color.FromArgb("#304D70");
		hover.PointerExited += (_, _) =>
			row.BackgroundColor = Colors.Transparent;
		row.GestureRecognizers.Add(hover);
		row.Add(labelView, 0);
		row.Add(button, 1);

		var separator = new BoxView { HeightRequest = 1, Color = Color.FromArgb("#DCE4EF"), Margin = new Thickness(0, 5, 0, 0) };
		// The separator sits in the second row and spans both columns, running under the label and
		// the button.
		row.Add(separator, 0, 1);
		Grid.SetColumnSpan(separator, 2);
		// New rows start with the light palette. Call SetDesktopCommandStates again with false to
		// switch the button to the dark hover colour.
		SetDesktopCommandStates(button, true);
		return row;
	}

	internal static void SetDesktopCommandStates(Button button, bool light)
	{
		// Keep MAUI's common state names while overriding background and opacity.
		var current = Microsoft.Maui.Controls.VisualStateManager.GetVisualStateGroups(button)
			.FirstOrDefault()?.CurrentState?.Name;
		var group = new VisualStateGroup { Name = "CommonStates" };
		foreach (var name in new[] { "Normal", "PointerOver", "Pressed", "Focused", "Disabled" })
		{
			var state = new VisualState { Name = name };
			state.Setters.Add(new Setter
			{
				Property = VisualElement.BackgroundColorProperty,
				Value = name == "PointerOver" || name == "Pressed" || name == "Focused"
					? Color.FromArgb(light ? "#E0EAFA" : "#304D70")
					: Colors.Transparent
			});
			state.Setters.Add(new Setter
			{
				Property = VisualElement.OpacityProperty,
				Value = name == "Disabled" ? 0.45 : 1
			});
			group.States.Add(state);
		}
		// Apply the adapted list only to this control.
		Microsoft.Maui.Controls.VisualStateManager.SetVisualStateGroups(button,
			new VisualStateGroupList { group });
		// With no earlier state, start from the state that matches IsEnabled. Otherwise a disabled
		// button would keep full opacity.
		Microsoft.Maui.Controls.VisualStateManager.GoToState(button,
			current ?? (button.IsEnabled ? "Normal" : "Disabled"));
	}

	internal static Grid CreateDesktopToggleRow(string title, bool enabled,
		System.Func<System.Threading.Tasks.Task<bool>> action, string id)
	{
		var control = new Switch { IsToggled = enabled, AutomationId = id,
			OnColor = Color.FromArgb("#0F5E8C"), WidthRequest = 48, MinimumWidthRequest = 48, MaximumWidthRequest = 48,
			HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center };
		// Desktop rows need a compact affordance, so resize the platform view
		// only and drop its on/off content.
#if WINDOWS
		control.HandlerChanged += (_, _) =>
		{
			// The resize applies only when the platform view is a WinUI ToggleSwitch. On other
			// platforms the switch keeps its native size and on/off content.
			if (control.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.ToggleSwitch platform)
			{
				platform.MinWidth = 0;
				platform.OffContent = null;
				platform.OnContent = null;
			}
		};
#endif
		SemanticProperties.SetDescription(control, title);
		var label = new Label { Text = title, FontSize = 16, TextColor = TextColor,
			VerticalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.WordWrap };
		var grid = new Grid { Padding = new Thickness(0, 12), MinimumHeightRequest = 58, ColumnSpacing = 20,
			ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
		grid.Add(label, 0, 0); grid.Add(control, 1, 0);
		// Persist only a changed settings value, not defaults on construction.
		// The control is disabled while saving and returns to the persisted
		// value after success; failures restore the previous persisted value.
		bool savedValue = enabled;
		bool saving = false;
		control.Toggled += async (_, args) =>
		{
			// Setting IsToggled from the finally block raises Toggled again. This check ignores
			// that echo and any toggle made while a save is still running.
			if (saving || args.Value == savedValue) return;
			saving = true; control.IsEnabled = false;
			bool success = false;
			// A thrown exception counts as a failure, so the finally block always re-enables the
			// control.
			try { success = await action(); }
			catch { success = false; }
			finally
			{
				// savedValue changes only on success. A false result or an exception both send the
				// switch back to the last persisted value.
				if (success) savedValue = args.Value;
				// The reset happens while saving is still true, so the Toggled event it raises is
				// dropped. Clearing saving before this line would start a second save.
				control.IsToggled = savedValue;
				saving = false; control.IsEnabled = true;
			}
		};
		return grid;
	}

	internal static Grid CreateCategoryStrip(params IReadOnlyList<(string Title, string Id, Func<Task> Action)> sections)
	{
		var strip = new Grid { ColumnSpacing = 6 };
		// There are always four equal columns, whatever the section count. Fewer sections leave
		// empty columns on the right.
		for (int column = 0; column < 4; column++)
			strip.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
		for (int i = 0; i < sections.Count; i++)
		{
			var section = sections[i];
			var button = CreateButton(section.Title, section.Action);
			button.AutomationId = section.Id;
			strip.Children.Add(button);
			// Section i goes in column i, so order in the list is order on screen.
			Grid.SetColumn(button, i);
		}
		return strip;
	}

	private static View CreateHeader(string title, string subtitle, string closeText, Func<Task> close)
	{
		var logo = new Border
		{
			WidthRequest = 54,
			HeightRequest = 42,
			BackgroundColor = Colors.Transparent,
			Stroke = Colors.Transparent,
			StrokeShape = new RoundRectangle { CornerRadius = 8 },
			Content = new Image { Source = "garrilin_logo.png", Aspect = Aspect.AspectFit, Margin = 6 }
		};

		var titleStack = new VerticalStackLayout { Spacing = 1, VerticalOptions = LayoutOptions.Center };
		titleStack.Children.Add(new Label { Text = title, FontSize = 20, FontAttributes = FontAttributes.Bold, TextColor = TextColor });
		titleStack.Children.Add(new Label { Text = subtitle, FontSize = 12, TextColor = MutedTextColor, LineBreakMode = LineBreakMode.WordWrap });
		titleStack.Children.Add(new Label { Text = AppVersionDisplay.ShortLabel, AutomationId = "SettingsAppVersionLabel", FontSize = 11, TextColor = MutedTextColor });
		Grid.SetColumn(titleStack, 1);

		var closeButton = CreateButton("← " + closeText, close, primary: true);
		closeButton.MinimumWidthRequest = 96;
		closeButton.HorizontalOptions = LayoutOptions.End;
		closeButton.VerticalOptions = LayoutOptions.Center;
		Grid.SetColumn(closeButton, 2);

		var headerGrid = new Grid
		{
			ColumnDefinitions =
			{
				new ColumnDefinition { Width = GridLength.Auto },
				new ColumnDefinition { Width = GridLength.Star },
				new ColumnDefinition { Width = GridLength.Auto }
			},
			ColumnSpacing = 10
		};
		headerGrid.Add(logo, 0);
		headerGrid.Add(titleStack, 1);
		headerGrid.Add(closeButton, 2);

		var header = new Border
		{
			Padding = new Thickness(10),
			BackgroundColor = SoftPanelBackground,
			Stroke = BorderColor,
			StrokeShape = new RoundRectangle { CornerRadius = 8 },
			Content = headerGrid
		};

		return header;
	}

	private View CreateStatusOverview(SettingsPageText text,
		string cloudStatusText,
		bool isDropboxConnected,
		bool isCloudSyncing,
		string googleDriveStatusText,
		bool isGoogleDriveConnected,
		bool isGoogleDriveSyncing,
		IReadOnlyList<LanApprovedDevice> devices,
		bool dropboxNeedsRetry,
		bool googleDriveNeedsRetry,
		string? lanStatus,
		bool lanConnected)
	{
		var grid = new Grid
		{
			ColumnDefinitions =
			{
				new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
				new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
				new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
				new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
			},
			ColumnSpacing = 8
		};

		_dropboxStatusTitle = text.DropboxStatus;
		if (AppSyncRoutingPolicy.WorkingCloudEnabled)
		{
			_dropboxStatusCard = CreateStatusCard(
				text.DropboxStatus,
				cloudStatusText,
				DropboxStatusColor(isDropboxConnected, isCloudSyncing, dropboxNeedsRetry));
			// With the working cloud enabled, Dropbox takes column 1 and Google Drive moves to
			// column 0.
			grid.Add(_dropboxStatusCard, 1);
			Grid.SetColumn(_dropboxStatusCard, 1);
		}
		else
		{
			// lanStatus is null when no LAN state is known, and then the pairing caption is shown.
			_lanStatusCard = CreateStatusCard("LAN", lanStatus ?? text.LanPairing,
				DropboxStatusColor(lanConnected, isCloudSyncing, false));
			// Without a column the LAN card sits in column 0, and Google Drive takes column 1
			// below.
			grid.Add(_lanStatusCard);
		}

		_googleDriveStatusTitle = text.GoogleDriveStatus;
		_googleDriveStatusCard = CreateStatusCard(
			text.GoogleDriveStatus,
			googleDriveStatusText,
			DropboxStatusColor(isGoogleDriveConnected, isGoogleDriveSyncing, googleDriveNeedsRetry));
		grid.Add(_googleDriveStatusCard);
		// This must match the placement above so the two cards never share a column.
		Grid.SetColumn(_googleDriveStatusCard, AppSyncRoutingPolicy.WorkingCloudEnabled ? 0 : 1);

		var trustedDevices = devices.Count(device => device.Approved);
		var pendingDevices = devices.Count(device => !device.Approved);
		var tabletCard = CreateStatusCard(
			text.TabletStatus,
			$"{trustedDevices} {text.Approved.ToLowerInvariant()} / {pendingDevices} {text.PendingApproval.ToLowerInvariant()}",
			pendingDevices > 0
				? Color.FromArgb("#D97706")
				: Color.FromArgb("#136F38"));
		grid.Add(tabletCard, 2);
		Grid.SetColumn(tabletCard, 2);

		var settingsModeCard = CreateStatusCard(
			text.SettingsMode,
			text.SettingsModeValue,
			Color.FromArgb("#0F5E8C"));
		grid.Add(settingsModeCard);
		Grid.SetColumn(settingsModeCard, 3);

		return grid;
	}

	private static Border CreateStatusCard(string title, string value, Color accent)
	{
		var content = new Grid
		{
			ColumnSpacing = 8,
			ColumnDefinitions =
			{
				new ColumnDefinition { Width = GridLength.Auto },
				new ColumnDefinition { Width = GridLength.Star }
			}
		};
		var accentBox = new Border
		{
			WidthRequest = 7,
			HeightRequest = 32,
			BackgroundColor = accent,
			Stroke = accent,
			StrokeShape = new RoundRectangle { CornerRadius = 6 }
		};
		var textStack = new VerticalStackLayout { Spacing = 1 };
		textStack.Children.Add(new Label { Text = title, FontSize = 11, TextColor = MutedTextColor });
		textStack.Children.Add(new Label { Text = value, FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = TextColor, LineBreakMode = LineBreakMode.TailTruncation });
		Grid.SetColumn(textStack, 1);
		content.Add(accentBox);
		content.Add(textStack);

		return new Border
		{
			Padding = new Thickness(9),
			BackgroundColor = SoftPanelBackground,
			Stroke = BorderColor,
			StrokeShape = new RoundRectangle { CornerRadius = 8 },
			Content = content
		};
	}

	private static View CreatePairingSection(
		string title,
		string payload,
		byte[] qrPng,
		SettingsPageText text)
	{
		var details = ReadPairingDetails(payload);
		var qrImage = new Image
		{
			Source = ImageSource.FromStream(() => new MemoryStream(qrPng)),
			WidthRequest = 158,
			HeightRequest = 158,
			HorizontalOptions = LayoutOptions.Center,
			BackgroundColor = Colors.White
		};
		// The hint comes first, then the QR code, endpoint and code rows. Only the code row gets a
		// copy action.
		return CreateSection(title, new View[]
		{
			new Label { Text = text.PairingHint, FontSize = 11, TextColor = MutedTextColor, LineBreakMode = LineBreakMode.WordWrap },
			qrImage,
			CreatePairingDetailRow(text.PairingEndpointLabel, details.Endpoint),
			CreatePairingDetailRow(text.PairingCodeLabel, details.CodeAndFingerprint, text.CopyPairingCode,
				value => Clipboard.Default.SetTextAsync(value))
		});
	}

	internal static (string Endpoint, string CodeAndFingerprint) ReadPairingDetails(string payload)
	{
		try
		{
			using var document = JsonDocument.Parse(payload);
			var root = document.RootElement;
			// GetString throws when the property is not a JSON string or null. The catch below
			// turns that into the placeholder pair.
			string? endpoint = root.TryGetProperty("endpoint", out var endpointElement) ? endpointElement.GetString() : null;
			string? code = root.TryGetProperty("pairingCode", out var codeElement) ? codeElement.GetString() : null;
			string? fingerprint = root.TryGetProperty("certificateFingerprint", out var fingerprintElement) ? fingerprintElement.GetString() : null;
			return (
				string.IsNullOrWhiteSpace(endpoint) ? "-" : endpoint,
				!string.IsNullOrWhiteSpace(code) && LanSecurity.IsValidDeviceKey(fingerprint) ? code + ":" + fingerprint : "-");
		}
		catch
		{
			// Malformed JSON, or a root that is not an object (TryGetProperty throws), falls back
			// to "-" for both fields instead of failing the page.
			return ("-", "-");
		}
	}

}
