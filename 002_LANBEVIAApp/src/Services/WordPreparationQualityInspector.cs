/*
 * Checks a Word package against the PDF converted from it, and reports possible layout and font
 * problems. InspectSource opens the DOCX as a zip and reads its WordprocessingML parts, theme,
 * styles, relationships and app properties into a WordPreparationSourceEvidence. ReviewOutputAsync
 * then hashes both files, walks every PDF page with PdfPig, and adds output-based findings to a
 * copy of the source issues. ReadAvailableFonts supplies the font catalog that InspectSource
 * checks requested fonts against. Inspection has to come first, because the review reads the
 * evidence's font runs, fonts, sections, page breaks and image count.
 */
using DocumentFormat.OpenXml;
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace LANBEVIA.App.Services;

internal static class WordPreparationQualityInspector
{
    /// <summary>
    /// Builds a case-insensitive set of family names from two sources: the fonts SkiaSharp reports
    /// as installed, and font files in a Fonts folder that sits beside the renderer's parent
    /// directory. For example, a renderer at C:/app/bin/render.exe gives C:/app/Fonts. If that
    /// folder is absent, only the installed families are returned.
    /// </summary>
    internal static IReadOnlySet<string> ReadAvailableFonts(string renderer)
    {
        var result = new HashSet<string>(SkiaSharp.SKFontManager.Default.FontFamilies, StringComparer.OrdinalIgnoreCase);
        var root = Path.GetDirectoryName(Path.GetDirectoryName(renderer))!;
        var fontDirectory = Path.Combine(root, "Fonts");
        if (!Directory.Exists(fontDirectory))
            return result;
        // Searches subfolders too, and lowercases the extension so that .TTF also matches. For a
        // .ttc collection only the face at index 0 is read, so only that face's family name is
        // added.
        foreach (var file in Directory.EnumerateFiles(fontDirectory, "*", SearchOption.AllDirectories)
            .Where(deploy =>
            {
                var extension = Path.GetExtension(deploy).ToLowerInvariant();
                return extension is ".ttf" or ".otf" or ".ttc";
            }))
        {
            using var typeface = SkiaSharp.SKTypeface.FromFile(file);
            // A file that SkiaSharp cannot load gives null and adds nothing.
            if (typeface is not null)
                result.Add(typeface.FamilyName);
        }
        return result;
    }

    /// <summary>
    /// Streams the file in 64 KiB asynchronous reads and returns its SHA-256 as 64 uppercase hex
    /// characters.
    /// </summary>
    internal static async Task<string> HashAsync(string path, CancellationToken token)
    {
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(file, token);
        return Convert.ToHexString(hash);
    }

    internal static WordPreparationSourceEvidence InspectSource(string path, IReadOnlySet<string> availableFonts, CancellationToken token = default)
    {
        using var archive = ZipFile.OpenRead(path);
        var result = new WordPreparationSourceEvidence();
        // Reads the body, footnotes, endnotes and any word/ XML whose file name begins with header
        // or footer, keyed by full entry name.
        var xmlParts = archive.Entries
            .Where(entry => entry.FullName.StartsWith("word/", StringComparison.Ordinal)
                && entry.FullName.EndsWith(".xml", StringComparison.Ordinal)
                && (entry.FullName is "word/document.xml" or "word/footnotes.xml" or "word/endnotes.xml"
                    || Path.GetFileName(entry.FullName).StartsWith("header", StringComparison.Ordinal)
                    || Path.GetFileName(entry.FullName).StartsWith("footer", StringComparison.Ordinal)))
            .ToDictionary(entry => entry.FullName, OfficeDocumentPreparationService.ReadXml, StringComparer.Ordinal);
        // Only theme1 is consulted. When it is missing, every theme font reference later becomes a
        // ThemeFontUnresolved issue.
        var theme = archive.GetEntry("word/theme/theme1.xml") is { } themeEntry ? OfficeDocumentPreparationService.ReadXml(themeEntry) : null;
        var styles = archive.GetEntry("word/styles.xml") is { } styleEntry ? OfficeDocumentPreparationService.ReadXml(styleEntry) : null;
        // Collects the style ids that paragraphs, runs and tables actually reference, so fonts in
        // unused style definitions raise no issues.
        var usedStyles = xmlParts.Values.SelectMany(xml => xml.Descendants())
            .Where(e => IsWord(e, "pStyle") || IsWord(e, "rStyle") || IsWord(e, "tblStyle"))
            .Select(e => Attribute(e, "val")).Where(s => s.Length > 0).ToHashSet(StringComparer.Ordinal);
        var definitions = styles?.Descendants().Where(e => IsWord(e, "style")).ToArray() ?? Array.Empty<XElement>();
        // Default styles apply without being referenced, so they count as used.
        foreach (var style in definitions.Where(e => Attribute(e, "default") is "1" or "true"))
            usedStyles.Add(Attribute(style, "styleId"));
        // Repeats until a full pass adds nothing, which brings in the whole basedOn chain. For
        // example, Heading1 based on Normal, which is based on Base, adds both parents. A cyclic
        // chain still ends, because HashSet.Add returns false for ids already present.
        bool changed;
        do
        {
            changed = false;
            foreach (var style in definitions.Where(e => usedStyles.Contains(Attribute(e, "styleId"))))
                foreach (var parent in style.Elements().Where(e => IsWord(e, "basedOn")))
                    changed |= usedStyles.Add(Attribute(parent, "val"));
        } while (changed);
        // Fonts from document defaults and used styles are attributed to word/styles.xml.
        if (styles is not null)
        {
            foreach (var docDefaults in styles.Descendants().Where(e => IsWord(e, "docDefaults")))
                ReadFonts(docDefaults, "word/styles.xml", theme, result);
            foreach (var style in definitions.Where(e => usedStyles.Contains(Attribute(e, "styleId"))))
                ReadFonts(style, "word/styles.xml", theme, result);
        }
        foreach (var (part, xml) in xmlParts)
        {
            token.ThrowIfCancellationRequested();
            // Collects every font named anywhere in the part, including direct run formatting and
            // DrawingML text.
            ReadFonts(xml.Root!, part, theme, result);
            // Picks runs whose text can be searched for in the PDF to see which font rendered it.
            // A run qualifies only with an explicit ascii font equal to hAnsi and no theme
            // override, 8 to 128 characters of printable ASCII without spaces, and no children
            // other than rPr and t, so tabs, breaks and fields disqualify it. For example,
            // ABC-12345 in font X qualifies, but Hello world fails on its space.
            foreach (var run in xml.Descendants().Where(e => IsWord(e, "r")))
            {
                var fonts = run.Elements().FirstOrDefault(e => IsWord(e, "rPr"))?.Elements().FirstOrDefault(e => IsWord(e, "rFonts"));
                var ascii = Attribute(fonts, "ascii");
                var text = string.Concat(run.Elements().Where(e => IsWord(e, "t")).Select(e => e.Value));
                // A run without rFonts gives null here, Attribute turns that into an empty string,
                // and the run is skipped.
                if (ascii.Length == 0 || ascii != Attribute(fonts, "hAnsi") || Attribute(fonts, "asciiTheme").Length != 0 || Attribute(fonts, "hAnsiTheme").Length != 0)
                    continue;
                var visibleTextLength = text.Length;
                if (visibleTextLength < 8 || visibleTextLength > 128 || !text.All(static c => c is >= '!' and <= '~'))
                    continue;
                if (!run.Elements().All(e => IsWord(e, "rPr") || IsWord(e, "t")))
                    continue;
                result.FontRuns.Add(new(part, ascii, text));
            }
            ReadImages(archive, part, xml, result);
            var all = xml.Descendants().ToArray();
            // Sections are numbered from 1 in document order.
            var sections = all.Where(e => IsWord(e, "sectPr")).ToArray();
            var sectionModels = sections.Select((section, index) => ReadSection(section, index + 1)).ToArray();
            // Only the body contributes sections and page-break counts. A pageBreakBefore with no
            // val reads as an empty string and therefore counts as on.
            if (part == "word/document.xml")
            {
                result.Sections.AddRange(sectionModels);
                result.PageBreaks = all.Count(e => IsWord(e, "br") && Attribute(e, "type") == "page")
                    + all.Count(e => IsWord(e, "pageBreakBefore") && Attribute(e, "val") is not "0" and not "false" and not "off");
            }
            // Every table gets a layout-review warning. TableCount runs across all parts, so table
            // labels keep counting from one part into the next.
            foreach (var table in all.Where(e => IsWord(e, "tbl")))
            {
                result.TableCount++;
                result.Issues.Add(new(WordPreparationIssueKind.TableLayoutRisk, WordPreparationEvidence.HeuristicWarning, part, $"table {result.TableCount}", "Merged cells, row heights and table pagination require visual review; table clipping has not been measured."));
                // The governing section is the first sectPr that follows the table in document
                // order. A table with none after it, such as one in a header part, gets width 0,
                // which skips the width check.
                var section = sections.FirstOrDefault(section => Array.IndexOf(all, section) > Array.IndexOf(all, table));
                // ReadSection returns points, so multiplying by 20 restores twips. For example,
                // pgSz w=12240 with 1440 left and right margins gives 9360.
                var width = section is null ? 0 : ReadSection(section, 0).PrintableWidthPoints * 20;
                var grid = table.Elements().FirstOrDefault(e => IsWord(e, "tblGrid"));
                var columns = grid?.Elements().Where(e => IsWord(e, "gridCol")).Sum(e => Number(Attribute(e, "w"))) ?? 0;
                var properties = table.Elements().FirstOrDefault(e => IsWord(e, "tblPr"))?.Elements().FirstOrDefault(e => IsWord(e, "tblW"));
                // Declared width is the larger of the grid column sum and a tblW given in dxa.
                // Percentage or auto widths count as 0.
                var declared = Math.Max(columns, properties is not null && Attribute(properties, "type") == "dxa" ? Number(Attribute(properties, "w")) : 0);
                // For example, grid columns summing to 10000 against a printable width of 9360
                // produce this warning.
                if (width > 0 && declared > width)
                    result.Issues.Add(new(WordPreparationIssueKind.TableWidthRisk, WordPreparationEvidence.HeuristicWarning, part, $"table {result.TableCount}", $"Declared/grid width {declared.ToString(CultureInfo.InvariantCulture)} twips exceeds section printable width {width.ToString(CultureInfo.InvariantCulture)} twips. The renderer may resize or reflow it; this is not proof of clipping.", Measurement: $"{declared.ToString(CultureInfo.InvariantCulture)} > {width.ToString(CultureInfo.InvariantCulture)} twips"));
            }
        }
        // Joining with newlines keeps text from crossing between t elements. A run whose text is
        // split over several t elements therefore cannot be found, and is dropped below along with
        // any text that occurs more than once in the source. This means a PDF hit can only come
        // from that run.
        var sourceText = string.Join("\n", xmlParts.Values.SelectMany(xml => xml.Descendants().Where(e => IsWord(e, "t"))).Select(e => e.Value));
        result.FontRuns.RemoveAll(run => !HasUniqueOccurrence(sourceText, run.Text));
        // The candidate list is capped at the first 256 remaining runs, which bounds the per-page
        // search in the review.
        if (result.FontRuns.Count > 256)
            result.FontRuns.RemoveRange(256, result.FontRuns.Count - 256);
        // NumberStyles.None rejects signs and whitespace. A missing, unparsable or zero Pages
        // value leaves CachedPageCount unset.
        if (archive.GetEntry("docProps/app.xml") is { } appEntry
            && int.TryParse(OfficeDocumentPreparationService.ReadXml(appEntry).Descendants().FirstOrDefault(e => e.Name.LocalName == "Pages")?.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var cachedPages)
            && cachedPages > 0)
            result.CachedPageCount = cachedPages;
        // Fonts holds each name with the first part that referenced it. The catalog lookup uses
        // whatever comparer the caller's set has.
        foreach (var (font, part) in result.Fonts)
            if (!availableFonts.Contains(font) && !HasEmbeddedFont(archive, font))
                result.Issues.Add(new(WordPreparationIssueKind.FontUnavailable, WordPreparationEvidence.SourceFact, part, font, $"Referenced font '{font}' is absent from the local/bundled font catalog and has no usable embedded font relationship. A fallback may be used."));
        foreach (var section in result.Sections.Where(s => s.Landscape))
            result.Issues.Add(new(WordPreparationIssueKind.LandscapeSection, WordPreparationEvidence.HeuristicWarning, "word/document.xml", $"section {section.Number}", $"Landscape section: {section.WidthPoints:0.##} x {section.HeightPoints:0.##} pt. Check orientation, breaks and tables in the converted pages."));
        // Added unconditionally, so every report asks for a layout review.
        result.Issues.Add(new(WordPreparationIssueKind.LayoutReviewRequired, WordPreparationEvidence.HeuristicWarning, "word/document.xml", "pagination", "DOCX does not contain an authoritative rendered layout. Cached page counts and explicit breaks do not prove pagination or exact layout fidelity."));
        return result;
    }

    internal static async Task<WordPreparationQualityReport> ReviewOutputAsync(string sourcePath, string pdfPath, WordPreparationSourceEvidence source, CancellationToken token)
    {
        var sourceHash = await HashAsync(sourcePath, token);
        var pdfHash = await HashAsync(pdfPath, token);
        // Parsing the PDF is synchronous, so it runs on the thread pool. The token can cancel it
        // both before it starts and between pages.
        return await Task.Run(() =>
        {
            using var document = PdfDocument.Open(pdfPath);
            var pages = new List<WordPreparationPageEvidence>();
            // The report's issue list starts as a copy of the source issues, so the report carries
            // both source and output findings.
            var issues = new List<WordPreparationQualityIssue>(source.Issues);
            // Maps each candidate run to the page where it was found and the PDF fonts under its
            // text. Runs found more than once on a page, or on more than one page, go into
            // ambiguousRuns and are excluded later.
            var runPages = new Dictionary<WordPreparationFontRunEvidence, (int Page, string[] ObservedFonts)>();
            var ambiguousRuns = new HashSet<WordPreparationFontRunEvidence>();
            for (var number = 1; number <= document.NumberOfPages; number++)
            {
                token.ThrowIfCancellationRequested();
                var page = document.GetPage(number);
                // Lists the page's distinct non-blank font names in ordinal order.
                var fonts = Array.AsReadOnly(page.Letters.Select(l => l.FontName).Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray());
                pages.Add(new(number, page.Width, page.Height, fonts, page.NumberOfImages));
                // Letter values are joined with no separators, so offsets in pageText equal the
                // running total of letter value lengths. The loop below walks the letters the same
                // way.
                var pageText = string.Concat(page.Letters.Select(l => l.Value));
                foreach (var run in source.FontRuns)
                {
                    var start = pageText.IndexOf(run.Text, StringComparison.Ordinal);
                    if (start < 0)
                        continue;
                    // TryAdd fails when an earlier page already matched this run, so a second page
                    // also marks the run ambiguous.
                    if (!HasUniqueOccurrence(pageText, run.Text) || !runPages.TryAdd(run, (number, [])))
                    {
                        ambiguousRuns.Add(run);
                        continue;
                    }
                    // Finds each letter whose span overlaps the match and records its font. For
                    // example, with start 10 and an 8-character run, letters covering offsets 10
                    // to 17 contribute, and the walk stops once position reaches 18.
                    var position = 0;
                    var observed = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var letter in page.Letters)
                    {
                        var end = position + letter.Value.Length;
                        if (end > start && position < start + run.Text.Length && !string.IsNullOrWhiteSpace(letter.FontName))
                            observed.Add(letter.FontName);
                        position = end;
                        if (position >= start + run.Text.Length)
                            break;
                    }
                    runPages[run] = (number, [.. observed.Order(StringComparer.Ordinal)]);
                }
                // Uses a 1-point tolerance on each edge and ignores whitespace letters. A page
                // gets at most one such issue, however many letters stray.
                if (page.Letters.Any(letter => !string.IsNullOrWhiteSpace(letter.Value) && (letter.BoundingBox.Left < -1 || letter.BoundingBox.Bottom < -1 || letter.BoundingBox.Right > page.Width + 1 || letter.BoundingBox.Top > page.Height + 1)))
                    issues.Add(new(WordPreparationIssueKind.TextBoundaryRisk, WordPreparationEvidence.HeuristicWarning, "converted PDF", "glyph bounds", "Text bounds extend beyond the measured page dimensions. Check the visible edges; this does not establish table clipping.", number));
            }
            foreach (var pair in runPages.Where(pair => !ambiguousRuns.Contains(pair.Key)))
            {
                var (run, value) = pair;
                // A single observed font that matches neither the requested name nor a suffixed
                // form is enough to report this run.
                if (value.ObservedFonts.Any(font => !FontMatches(run.Font, font)))
                    issues.Add(new(WordPreparationIssueKind.FontSubstitutionEvidence, WordPreparationEvidence.MeasuredOutput, run.SourcePart, run.Font, $"Unique explicit source text '{run.Text}' requests '{run.Font}'; matching PDF text uses {string.Join(", ", value.ObservedFonts)}. This is font-name change evidence, not an exact-layout claim.", value.Page, Measurement: $"{run.Text} -> {string.Join(", ", value.ObservedFonts)}"));
            }
            // Font-level checking uses the union of fonts over all pages, so a font counts as
            // observed if it appears anywhere in the PDF.
            var observedFonts = pages.SelectMany(p => p.Fonts).Distinct(StringComparer.Ordinal).ToArray();
            foreach (var (font, part) in source.Fonts)
                if (!observedFonts.Any(observed => FontMatches(font, observed)))
                    issues.Add(new(WordPreparationIssueKind.FontNotObserved, WordPreparationEvidence.HeuristicWarning, part, font, $"Requested font '{font}' was not observed in PDF text. Possible substitution, unused style/script or outlined text; no run-level substitution is proven. PDF fonts: {string.Join(", ", observedFonts)}."));
            if (source.CachedPageCount is { } cached && cached != pages.Count)
                issues.Add(new(WordPreparationIssueKind.CachedPageCountMismatch, WordPreparationEvidence.HeuristicWarning, "docProps/app.xml", "Pages", $"Cached Word page count: {cached}; converted PDF: {pages.Count}. The Word value may be stale; changed page breaks are not proven."));
            if (source.PageBreaks > 0)
                issues.Add(new(WordPreparationIssueKind.ExplicitPageBreakRisk, WordPreparationEvidence.HeuristicWarning, "word/document.xml", "page breaks", $"Source explicit page breaks: {source.PageBreaks}; converted pages: {pages.Count}. Their positions require visual approval."));
            // Sections without a page size are skipped. A match needs some page within 2 points on
            // both sides, such as 612 by 792 against a page of 611.5 by 792.4.
            foreach (var section in source.Sections.Where(s => s.WidthPoints > 0 && s.HeightPoints > 0))
            {
                if (!pages.Any(page => Math.Abs(page.WidthPoints - section.WidthPoints) <= 2 && Math.Abs(page.HeightPoints - section.HeightPoints) <= 2))
                    issues.Add(new(WordPreparationIssueKind.PageSizeNotObserved, WordPreparationEvidence.HeuristicWarning, "word/document.xml", $"section {section.Number}", $"Section size {section.WidthPoints:0.##} x {section.HeightPoints:0.##} pt was not observed among converted page sizes. Continuous sections may share a page."));
            }
            // This is reported only when the whole PDF has no raster images, not when the counts
            // merely differ.
            if (source.ImageReferences > 0 && pages.Sum(p => p.ImageCount) == 0)
                issues.Add(new(WordPreparationIssueKind.ImageCountRisk, WordPreparationEvidence.HeuristicWarning, "converted PDF", "images", $"Source image references: {source.ImageReferences}; PDF raster image objects: 0. Images may be absent or represented as vector content; compare the visible logos."));
            return new WordPreparationQualityReport(sourceHash, pdfHash, source, pages, issues);
        }, token);
    }

    /// <summary>
    /// Visits the element and all its descendants, recording run fonts, symbol fonts and DrawingML
    /// typefaces.
    /// </summary>
    private static void ReadFonts(XElement root, string part, XDocument? theme, WordPreparationSourceEvidence result)
    {
        foreach (var element in root.DescendantsAndSelf())
        {
            if (IsWord(element, "rFonts"))
                foreach (var slot in new[] { "ascii", "hAnsi", "eastAsia", "cs" })
                {
                    // A theme attribute takes precedence over the explicit name for the same slot.
                    // The complex-script theme attribute is spelled cstheme, not csTheme.
                    var theme_name = Attribute(element, slot == "cs" ? "cstheme" : slot + "Theme");
                    if (theme_name.Length > 0)
                        AddThemeFont(theme_name, slot, part, theme, result);
                    else
                        AddFont(Attribute(element, slot), part, result);
                }
            if (IsWord(element, "sym"))
                AddFont(Attribute(element, "font"), part, result);
            // The is-pattern binds before &&, so this needs one of the three local names and the
            // DrawingML namespace. Theme tokens resolve through the ascii slot, so even ea and cs
            // typefaces look up the latin face.
            if (element.Name.LocalName is "latin" or "ea" or "cs" && IsDrawing(element))
            {
                var face = (string?)element.Attribute("typeface") ?? "";
                if (face.StartsWith("+mj-", StringComparison.Ordinal))
                    AddThemeFont("major", "ascii", part, theme, result);
                else if (face.StartsWith("+mn-", StringComparison.Ordinal))
                    AddThemeFont("minor", "ascii", part, theme, result);
                else
                    AddFont(face, part, result);
            }
        }
    }

    /// <summary>
    /// Blank names are ignored and names are trimmed. The first part that records a name keeps it.
    /// </summary>
    private static void AddFont(string? name, string part, WordPreparationSourceEvidence result)
    {
        if (!string.IsNullOrWhiteSpace(name))
            result.Fonts.TryAdd(name.Trim(), part);
    }

    /// <summary>
    /// A reference beginning with major, such as majorHAnsi, reads majorFont, and anything else
    /// reads minorFont. The slot picks the latin, ea or cs child, and the first matching group
    /// anywhere in the theme wins. A missing theme, group, script or typeface, or a blank typeface,
    /// records ThemeFontUnresolved instead of a font.
    /// </summary>
    private static void AddThemeFont(string reference, string slot, string part, XDocument? theme, WordPreparationSourceEvidence result)
    {
        var group = reference.StartsWith("major", StringComparison.Ordinal) ? "majorFont" : "minorFont";
        var script = slot == "eastAsia" ? "ea" : slot == "cs" ? "cs" : "latin";
        var name = theme?.Descendants()
            .FirstOrDefault(e => IsDrawing(e) && e.Name.LocalName == group)?
            .Elements().FirstOrDefault(e => IsDrawing(e) && e.Name.LocalName == script)?
            .Attribute("typeface")?.Value;
        if (!string.IsNullOrWhiteSpace(name))
        {
            AddFont(name, part, result);
            return;
        }
        result.Issues.Add(new(WordPreparationIssueKind.ThemeFontUnresolved, WordPreparationEvidence.HeuristicWarning, part, reference, $"Theme font '{reference}' ({slot}) could not be resolved to a typeface. Script/language fallback needs visual review."));
    }

    /// <summary>
    /// Counts DrawingML blip and VML imagedata references and checks that each resolves to a
    /// non-empty image entry in the package. Both transitional and strict relationship namespaces
    /// are accepted for r:embed and r:id.
    /// </summary>
    private static void ReadImages(ZipArchive zip, string part, XDocument xml, WordPreparationSourceEvidence result)
    {
        var relationships = ReadRelationships(zip, part);
        foreach (var element in xml.Descendants().Where(e => IsDrawing(e) && e.Name.LocalName == "blip" || e.Name == XName.Get("imagedata", "urn:schemas-microsoft-com:vml")))
        {
            var id = element.Attributes().FirstOrDefault(a => a.Name.LocalName is "embed" or "id"
                && a.Name.NamespaceName is "http://schemas.openxmlformats.org/officeDocument/2006/relationships" or "http://purl.oclc.org/ooxml/officeDocument/relationships")?.Value;
            if (id is null)
                continue;
            result.ImageReferences++;
            var matches = relationships.Where(r => (string?)r.Attribute("Id") == id).ToArray();
            // The relationship id must match exactly one relationship, and that relationship's
            // type must end in /image.
            if (matches.Length != 1 || !((string?)matches[0].Attribute("Type") ?? "").EndsWith("/image", StringComparison.Ordinal))
            {
                result.Issues.Add(new(WordPreparationIssueKind.EmbeddedImageRelationshipBroken, WordPreparationEvidence.SourceFact, part, id, "The referenced image relationship is missing, duplicated or not an image relationship."));
                continue;
            }
            var target = (string?)matches[0].Attribute("Target") ?? "";
            var resolved = ResolvePart(part, target);
            // An external absolute target resolves to null and so is reported as missing.
            if (resolved is not null && zip.GetEntry(resolved) is { Length: > 0 })
                continue;
            result.Issues.Add(new(WordPreparationIssueKind.EmbeddedImageTargetMissing, WordPreparationEvidence.SourceFact, part, id, $"Image relationship target '{target}' resolves to '{resolved ?? "invalid package target"}', which is missing or empty.", Measurement: target + " -> " + (resolved ?? "?")));
        }
    }

    /// <summary>
    /// Finds the font by name, ignoring case, in word/fontTable.xml. It then accepts the font if
    /// any embed child, such as embedRegular or embedBold, points through exactly one relationship
    /// of type /font to a non-empty package entry.
    /// </summary>
    private static bool HasEmbeddedFont(ZipArchive zip, string font)
    {
        if (zip.GetEntry("word/fontTable.xml") is not { } entry)
            return false;
        var element = OfficeDocumentPreparationService.ReadXml(entry).Descendants().FirstOrDefault(e => IsWord(e, "font") && string.Equals(Attribute(e, "name"), font, StringComparison.OrdinalIgnoreCase));
        if (element is null)
            return false;
        var relationships = ReadRelationships(zip, "word/fontTable.xml");
        return element.Elements().Where(e => e.Name.LocalName.StartsWith("embed", StringComparison.Ordinal)).Any(child =>
        {
            var id = child.Attributes().FirstOrDefault(a => a.Name.LocalName == "id")?.Value;
            var matches = relationships.Where(r => (string?)r.Attribute("Id") == id).ToArray();
            var relationship = matches.Length == 1 ? matches[0] : null;
            var resolved = ResolvePart("word/fontTable.xml", (string?)relationship?.Attribute("Target") ?? "");
            return resolved is not null && zip.GetEntry(resolved) is { Length: > 0 } && ((string?)relationship?.Attribute("Type") ?? "").EndsWith("/font", StringComparison.Ordinal);
        });
    }

    private static XElement[] ReadRelationships(ZipArchive zip, string part)
    {
        var slash = part.LastIndexOf('/');
        // For example, word/document.xml maps to word/_rels/document.xml.rels. A missing rels
        // entry or an empty root gives an empty array.
        var relationships = part[..(slash + 1)] + "_rels/" + part[(slash + 1)..] + ".rels";
        return zip.GetEntry(relationships) is { } entry
            ? OfficeDocumentPreparationService.ReadXml(entry).Root?.Elements().ToArray() ?? []
            : [];
    }

    /// <summary>
    /// Resolves a relationship target relative to its part by standard URI resolution under a fixed
    /// https host, then strips the leading slash and unescapes. For example, media/image1.png from
    /// word/document.xml gives word/media/image1.png, and /word/x.png gives word/x.png.
    /// Backslashes, other hosts or schemes, queries and fragments return null.
    /// </summary>
    private static string? ResolvePart(string part, string target)
    {
        if (target.Length == 0 || target.Contains('\\') || !Uri.TryCreate(new Uri("https://docx.invalid/" + part), target, out var uri)
            || uri.Host != "docx.invalid" || uri.Scheme != Uri.UriSchemeHttps || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            return null;
        var path = uri.AbsolutePath;
        return Uri.UnescapeDataString(path[1..]);
    }

    /// <summary>
    /// Converts twips to points by dividing by 20. Printable width is page width minus left, right
    /// and gutter margins, floored at 0, and 0 when pgMar is absent. A section counts as landscape
    /// by its orient attribute or when width exceeds height. For example, 15840 by 12240 gives 792
    /// by 612 pt, landscape.
    /// </summary>
    private static WordPreparationSectionEvidence ReadSection(XElement section, int number)
    {
        var page = section.Elements().FirstOrDefault(e => IsWord(e, "pgSz"));
        var margin = section.Elements().FirstOrDefault(e => IsWord(e, "pgMar"));
        var width = Number(Attribute(page, "w"));
        var height = Number(Attribute(page, "h"));
        var printable = margin is null ? 0 : Math.Max(0, width - Number(Attribute(margin, "left")) - Number(Attribute(margin, "right")) - Number(Attribute(margin, "gutter")));
        return new(number, width / 20, height / 20, printable / 20, Attribute(page, "orient") == "landscape" || width > height);
    }

    /// <summary>
    /// Accepts both the transitional and the strict WordprocessingML namespaces.
    /// </summary>
    private static bool IsWord(XElement e, string local) => e.Name.LocalName == local && e.Name.NamespaceName is "http://schemas.openxmlformats.org/wordprocessingml/2006/main" or "http://purl.oclc.org/ooxml/wordprocessingml/main";
    private static bool IsDrawing(XElement e) => e.Name.NamespaceName is "http://schemas.openxmlformats.org/drawingml/2006/main" or "http://purl.oclc.org/ooxml/drawingml/main";
    /// <summary>
    /// Matches by local name in any namespace and returns an empty string for a null element or a
    /// missing attribute.
    /// </summary>
    private static string Attribute(XElement? e, string name) => e?.Attributes().FirstOrDefault(a => a.Name.LocalName == name)?.Value ?? "";
    /// <summary>
    /// Only integers parse, since a decimal point fails. Negative, zero and unparsable values all
    /// become 0, which callers treat as absent.
    /// </summary>
    private static double Number(string value) => double.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) && number > 0 ? number : 0;
    /// <summary>
    /// The second search starts one character after the first hit, so overlapping repeats count.
    /// For example, AAA inside AAAA is not unique.
    /// </summary>
    private static bool HasUniqueOccurrence(string text, string value)
    {
        var first = text.IndexOf(value, StringComparison.Ordinal);
        return first >= 0 && text.IndexOf(value, first + 1, StringComparison.Ordinal) < 0;
    }

    /// <summary>
    /// Removes a six-uppercase-letter subset tag such as ABCDEF+, then compares uppercase letters
    /// and digits only. The names match when they are equal, or when the PDF name is the requested
    /// name plus one listed suffix. For example, Demo Sans against ABCDEF+DemoSans-BoldMT gives
    /// DEMOSANS and DEMOSANSBOLDMT, which match through the BOLDMT suffix.
    /// </summary>
    private static bool FontMatches(string requested, string observed)
    {
        if (observed.Length > 7 && observed[6] == '+' && observed[..6].All(c => c is >= 'A' and <= 'Z'))
            observed = observed[7..];
        static string Normalize(string value) => new(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        var source = Normalize(requested);
        var pdf = Normalize(observed);
        return source == pdf || new[] { "MT", "REGULAR", "BOLD", "ITALIC", "BOLDITALIC", "BOLDMT", "ITALICMT", "BOLDITALICMT", "PSMT" }.Any(suffix => pdf == source + suffix);
    }
}
