namespace LANBEVIA.App.Services;

/// <summary>
/// Values index the activity counts, in the order of SpinnerDiagnosticSession.ActivityKinds.
/// </summary>
internal enum SpinnerUiActivityKind
{
    WorkspaceDimensions,
    PreviewReflowRequested,
    DesktopStylingRequested,
    PreviewDrawRequested,
    OverlayBoundsRequested,
    FieldAutoScrollTick,
    NativeLayoutUpdated
}
