/*
 * Result records for checking a signed document: an overall pass flag and signed file path, plus
 * one named pass or fail item per check.
 */
using LANBEVIA.Core.Models;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using System.Security.Cryptography.X509Certificates;

namespace LANBEVIA.Core.Services;

public sealed record SignedDocumentVerificationResult(
    bool Passed,
    string SignedPath,
    IReadOnlyList<SignedDocumentVerificationItem> Items);

public sealed record SignedDocumentVerificationItem(string Name, bool Passed, string Detail);
