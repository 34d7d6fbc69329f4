using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using UglyToad.PdfPig;
using static LANBEVIA.Tests.TestWorkspace;

namespace LANBEVIA.Tests;

/// <summary>Signing and recurring weekly tasks through MainPage's own handlers on the platform stand-in (PC start).</summary>
[Collection("Essentials")]
public sealed class PcSigningJobsTests
{
    /// <summary>Import, place a signature field, sign button → name → date → drawn ink → review → signed PDF with audit page.</summary>
    [Fact]
    public async Task SignButtonFilesTheSignedPdfWithAuditPage()
    {
        using var workspace = new TestWorkspace();
        var pdf = workspace.CreatePdf("contract.pdf", pages: 2);
        var host = StartWithImportedPdf(workspace, pdf);
        try
        {
            host.Execute("click CommandSignatureButton");
            // The tap at 300,600 on the first AbsoluteLayout places the signature area on the
            // page.
            Assert.Contains("Area saved", host.Execute("tap AbsoluteLayout@1 300,600"));
            host.Execute("click Fields");

            host.Execute("click SignButton");
            // An empty signer name is refused with an alert. The alert is dismissed with "ok", and
            // then the name is entered.
            host.Execute("answer ");
            Assert.Contains("Enter the signer name", host.Pending);
            host.Execute("answer ok");
            Assert.Contains("SigningDatePage", host.Execute("answer Anna Berger"));
            Assert.Contains("SignatureCapturePage", host.Execute("click SigningDateNext"));
            // Using the capture before any ink is drawn raises an alert instead of moving on to
            // review.
            host.Execute("click SignatureUseButton");
            Assert.Contains("draw a signature", host.Pending);
            host.Execute("answer ok");
            // The drawn stroke is a list of x,y points on the capture canvas.
            host.Execute("draw SignatureCanvas 100,250 160,120 220,260 300,110 380,240 460,130 540,230 620,140 700,220");
            Assert.Contains("SigningReviewContinueButton", host.Execute("click SignatureUseButton"));
            Assert.Contains("Signed and saved: contract.pdf", Wait(host, "click SigningReviewContinueButton", "Signed and saved"));

            // The signed copy is searched for under the app folder in a "signed" subfolder, and
            // Single requires exactly one match.
            var signed = Directory.GetFiles(Path.Combine(workspace.Root, "app"), "*contract.pdf", SearchOption.AllDirectories)
                .Single(path => path.Contains($"{Path.DirectorySeparatorChar}signed{Path.DirectorySeparatorChar}"));
            using var output = PdfDocument.Open(signed);
            // The two imported pages plus the appended audit page make 3.
            Assert.Equal(3, output.NumberOfPages);
            Assert.Contains("Anna Berger", output.GetPage(3).Text);
            // The workflow service is taken from the app's own container, so the check reads the
            // store the UI wrote to.
            var data = await host.MauiApp.Services.GetRequiredService<DocumentWorkflowService>().LoadAsync();
            Assert.Contains(data.Documents, document => document.Status == DocumentStatus.Signed && document.SignedCopyPath == signed);
        }
        finally { StopHost(host); }
    }

    /// <summary>The calendar (Mondays, holidays out) → a Monday signature box → publish for the current department → the week grid.</summary>
    [Fact]
    public void RecurringPlanIsPublishedFromTheCalendarAndShowsInTheWeekGrid()
    {
        using var workspace = new TestWorkspace();
        var pdf = workspace.CreatePdf("weekly.pdf");
        var today = DateTime.Today;
        // This computes the next Monday, or today if today is a Monday. Example: Wednesday gives
        // (1 − 3 + 7) % 7 = 5 days ahead. The loop after it skips ahead whole weeks while that
        // Monday is a public holiday.
        var monday = today.AddDays(((int)DayOfWeek.Monday - (int)today.DayOfWeek + 7) % 7);
        while (AustrianHolidayCalendar.IsPublicHoliday(DateOnly.FromDateTime(monday))) monday = monday.AddDays(7);
        var host = StartWithImportedPdf(workspace, pdf);
        try
        {

            Assert.Contains("RecurringCalendarPage", host.Execute("click NavRecurringButton"));
            // The plan is for Mondays, so the buttons for weekdays 2 to 5 are clicked to leave
            // Monday alone.
            foreach (var day in new[] { 2, 3, 4, 5 }) host.Execute($"click CalendarWeekday{day}");
            host.Execute($"type CalendarStart {monday:yyyy-MM-dd}");
            Assert.Contains("RecurringPlaceSignature", host.Execute("click CalendarSave"));
            host.Execute("click RecurringPlaceSignature");
            Assert.Contains("Monday signature assigned", host.Execute("tap AbsoluteLayout@1 300,600"));
            host.Execute("click RecurringNextDay");
            // Going to the next day asks for the publishing scope, and answer 0 picks the first
            // option.
            Assert.Contains("Current department only", host.Pending);
            Assert.Contains("InspectorRecurringLabel \"Enabled", Wait(host, "answer 0", "InspectorRecurringLabel \"Enabled"));

            var grid = host.Execute("click NavRecurringButton");
            // The week grid must show exactly one row for the published plan.
            Assert.Contains("RecurringWeekRows (1 items)", grid);
            Assert.Contains("RecurringCell", grid);
        }
        finally { StopHost(host); }
    }

    /// <summary>The PC start (setup wizard closed) with the PDF imported into the first department.</summary>
    private static Host.Host StartWithImportedPdf(TestWorkspace workspace, string pdf)
    {
        var host = workspace.StartHost();
        try
        {
            // "back" closes the setup wizard that opens on first start.
            host.Execute("back");
            host.Execute("click TopImportButton");
            host.Execute("file " + pdf);
            host.Execute("answer 0");
            // This picks the first entry in the list, which is the first department.
            host.Execute("pick list 0");
            Assert.Contains("AbsoluteLayout (tap)", Wait(host, "click save", "AbsoluteLayout (tap)"));
            // On success the caller owns the host and must stop it. If any step fails, the catch
            // stops the host before rethrowing.
            return host;
        }
        catch { StopHost(host); throw; }
    }
}
