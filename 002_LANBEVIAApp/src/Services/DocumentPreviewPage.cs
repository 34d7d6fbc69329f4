#if WINDOWS
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
#endif
using Microsoft.Maui.Storage;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App.Services;

/// <summary>
/// Record equality compares ImageBytes and TextRegions by reference, so equal pages must share
/// those instances; physical sizes default to zero.
/// </summary>
public sealed record DocumentPreviewPage(
    byte[] ImageBytes,
    double Width,
    double Height,
    double PhysicalWidthPoints = 0,
    double PhysicalHeightPoints = 0,
    IReadOnlyList<EditorRect>? TextRegions = null,
    int PageNumber = 0);
