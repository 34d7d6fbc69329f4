using LANBEVIA.App;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;

namespace LANBEVIA.Tests;

/// <summary>A temporary data root with the store and workflow built as MauiProgram builds them.</summary>
public sealed class TestWorkspace : IDisposable
{
    public TestWorkspace()
    {
        Root = Path.Combine(Path.GetTempPath(), "lanbevia-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        Store = new JsonDocumentStore(new LANBEVIAPathPolicy(Path.Combine(Root, "data")), NoOpLocalDataProtector.Instance);
        Workflow = new DocumentWorkflowService(Store, new DocumentFormatRegistry());
    }

    public string Root { get; }
    public JsonDocumentStore Store { get; }
    public DocumentWorkflowService Workflow { get; }

    public string CreatePdf(string name = "contract.pdf", int pages = 1)
    {
        var path = Path.Combine(Root, name);
        using var document = new PdfDocument();
        for (var i = 0; i < pages; i++)
        {
            var page = document.AddPage();
            using var graphics = XGraphics.FromPdfPage(page);
            graphics.DrawString($"Contract page {i + 1}", new XFont("DejaVu Sans", 14), XBrushes.Black, new XPoint(60, 80));
        }
        document.Save(path);
        return path;
    }

    public static string SignatureInk()
    {
        using var bitmap = new SKBitmap(600, 200);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            using var pen = new SKPaint { Color = SKColors.Black, StrokeWidth = 8, IsStroke = true, IsAntialias = true };
            var path = new SKPath();
            path.MoveTo(40, 150);
            path.CubicTo(120, 20, 200, 190, 300, 60);
            path.CubicTo(380, 10, 460, 180, 560, 90);
            canvas.DrawPath(path, pen);
        }
        using var image = SKImage.FromBitmap(bitmap);
        return Convert.ToBase64String(image.Encode(SKEncodedImageFormat.Png, 100).ToArray());
    }

    public async Task<LANBEVIADocument> ImportWithFieldsAsync(string department = "Finance")
        => await AddFieldsAsync(await Workflow.ImportDocumentAsync(CreatePdf(), department));

    /// <summary>A signature and a date field on page 1 of an imported document.</summary>
    public async Task<LANBEVIADocument> AddFieldsAsync(LANBEVIADocument document)
    {
        await Workflow.AddOrUpdateAreasAsync(document.Id,
        [
            new SignatureArea { Kind = SignatureAreaKind.Signature, PageNumber = 1, X = 0.1, Y = 0.7, Width = 0.35, Height = 0.1 },
            new SignatureArea { Kind = SignatureAreaKind.Date, PageNumber = 1, X = 0.55, Y = 0.7, Width = 0.3, Height = 0.06 }
        ]);
        return (await Store.LoadAsync()).Documents.Single(item => item.Id == document.Id);
    }

    /// <summary>
    /// The program on the platform stand-in with isolated settings (app data under this workspace). The host
    /// root outlives the workspace: the stand-in's Preferences stay pointed at it after the test. Given the
    /// root of an earlier run, the start is a restart of it, with its preferences kept.
    /// </summary>
    public Host.Host StartHost(bool tablet = false, string? hostRoot = null)
    {
        Environment.SetEnvironmentVariable("GARRILIN_ISOLATED_TEST", "1");
        Environment.SetEnvironmentVariable("GARRILIN_APPDATA_ROOT", Path.Combine(Root, "app"));
        if (hostRoot is null) CloudEssentialsForTests.ClearAppPreferences();
        return Host.Host.Start(MauiProgram.CreateMauiApp, hostRoot ?? Directory.CreateTempSubdirectory("lanbevia-host-").FullName, tablet, TextWriter.Null);
    }

    public static void StopHost(Host.Host host)
    {
        host.Stop();
        Environment.SetEnvironmentVariable("GARRILIN_ISOLATED_TEST", null);
        Environment.SetEnvironmentVariable("GARRILIN_APPDATA_ROOT", null);
    }

    /// <summary>Runs a command, then shows the screen again until it is done (background work settles).</summary>
    public static string Wait(Host.Host host, string command, Func<string, bool> done)
    {
        var screen = host.Execute(command);
        for (var i = 0; i < 30 && !done(screen); i++)
        {
            Thread.Sleep(500);
            screen = host.Show();
        }
        return screen;
    }

    public static string Wait(Host.Host host, string command, string text) => Wait(host, command, screen => screen.Contains(text));

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
