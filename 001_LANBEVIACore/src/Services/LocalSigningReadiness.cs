/*
 * Carries a local-signing status and a page count that defaults to zero.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LANBEVIA.Core.Models;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using UglyToad.PdfPig.Rendering;
using UglyToad.PdfPig.Rendering.Skia;

namespace LANBEVIA.Core.Services;

public sealed record LocalSigningReadiness(LocalSigningStatus Status, int PageCount = 0)
{
    /// <summary>
    /// Only the Ready status counts as ready.
    /// </summary>
    public bool IsReady => Status == LocalSigningStatus.Ready;
}
