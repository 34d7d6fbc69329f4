/*
 * Decides whether a device's receipt for one exact publication may be accepted, and what readiness
 * state a stored publication entry shows. Normalize validates a binding and uppercases its hex
 * fields, and every identity check compares normalized bindings. ValidateReceipt runs before a
 * receipt is stored and throws, while Evaluate turns a stored entry into a status and reason,
 * returning Blocked rather than throwing for admission failures or malformed entries. Both rely on
 * AdmissionReason and on ValidateReceiptShape, which holds the stage-dependent rules on byte
 * counts, verified hashes and readiness flags.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Services;

/// <summary>Pure inclusion rules for an exact PC publication and its device-local receipts.</summary>
public static class PublicationReadinessPolicy
{
    public const string RequiredCapability = "publication-readiness-v1";

    /// <summary>
    /// Throws on a version other than 1, empty ids, a malformed device id, any fingerprint or hash
    /// that is not 64 hex digits, a department id below 1, a negative access revision or a
    /// non-positive size. Uppercasing matters because record equality compares strings ordinally,
    /// so "ab…" and "AB…" would otherwise differ.
    /// </summary>
    public static PublicationReadinessBinding Normalize(PublicationReadinessBinding binding)
    {
        if (binding is null || binding.Version != 1 ||
            binding.PublicationId == Guid.Empty || binding.DocumentId == Guid.Empty ||
            !IsDeviceId(binding.DeviceId) || !IsHash(binding.PcCertificateFingerprint) ||
            binding.DepartmentId <= 0 || binding.DepartmentAccessRevision < 0 ||
            !IsHash(binding.Revision) || !IsHash(binding.ContentHash) ||
            !IsHash(binding.TemplateHash) || binding.ContentSizeBytes <= 0 ||
            binding.TemplateSizeBytes <= 0)
            throw new InvalidDataException("Invalid exact publication identity.");
        return binding with {
            PcCertificateFingerprint = binding.PcCertificateFingerprint.ToUpperInvariant(),
            Revision = binding.Revision.ToUpperInvariant(),
            ContentHash = binding.ContentHash.ToUpperInvariant(),
            TemplateHash = binding.TemplateHash.ToUpperInvariant(),
        };
    }

    /// <summary>Rejects a receipt before it can append history or mutate the current projection.</summary>
    public static void ValidateReceipt(
        PublicationReadinessBinding expected, PublicationReadinessReceipt receipt,
        PublicationReceiptAdmission admission)
    {
        expected = Normalize(expected);
        if (receipt is null) throw new InvalidDataException("Missing device publication receipt.");
        // Each failure throws a different type: a mismatched binding raises StoreConflictException
        // and a failed admission UnauthorizedAccessException, so callers can tell a wrong
        // publication from missing permission; shape errors come last as InvalidDataException.
        if (Normalize(receipt.Binding) != expected)
            throw new StoreConflictException("The device receipt belongs to a different publication.");
        var block = AdmissionReason(expected, admission);
        if (block != PublicationBlockReason.None)
            throw new UnauthorizedAccessException("Publication receipt requires authenticated device, pinned PC and current department access.");
        ValidateReceiptShape(expected, receipt);
    }

    public static PublicationReadinessDecision Evaluate(
        PublicationReadinessBinding expected, PublicationReadinessEntry? entry,
        PublicationReceiptAdmission admission)
    {
        expected = Normalize(expected);
        // Admission is decided before the entry is read, so a failed admission yields Blocked with
        // its reason even when the entry is missing or corrupt.
        var block = AdmissionReason(expected, admission);
        if (block != PublicationBlockReason.None)
            return new PublicationReadinessDecision(PublicationDeviceStatus.Blocked, block);
        if (entry is null)
            return new PublicationReadinessDecision(PublicationDeviceStatus.NotPublished, PublicationBlockReason.None);
        // Only InvalidDataException is caught, so a malformed stored entry becomes Blocked with
        // EvidenceInvalid.
        try { ValidateEntry(entry); }
        catch (InvalidDataException)
        {
            return new PublicationReadinessDecision(PublicationDeviceStatus.Blocked, PublicationBlockReason.EvidenceInvalid);
        }
        if (Normalize(entry.Binding) != expected)
            return new PublicationReadinessDecision(PublicationDeviceStatus.IdentityChanged, PublicationBlockReason.IdentityChanged);
        // Withdrawal outranks any receipt and reports the stored withdrawal reason.
        if (entry.WithdrawnAt is not null)
            return new PublicationReadinessDecision(PublicationDeviceStatus.Withdrawn, entry.WithdrawalReason);
        var receipt = entry.LatestReceipt;
        if (receipt is null) return new PublicationReadinessDecision(PublicationDeviceStatus.Published, PublicationBlockReason.None);
        // Each accepted stage maps to the status of the same name; Blocked and any other stage
        // fall through to Blocked with the receipt's own reason.
        return receipt.Stage switch {
            PublicationReceiptStage.Downloading => new PublicationReadinessDecision(PublicationDeviceStatus.Downloading, PublicationBlockReason.None),
            PublicationReceiptStage.Downloaded => new PublicationReadinessDecision(PublicationDeviceStatus.Downloaded, PublicationBlockReason.None),
            PublicationReceiptStage.HashVerified => new PublicationReadinessDecision(PublicationDeviceStatus.HashVerified, PublicationBlockReason.None),
            PublicationReceiptStage.Ready => new PublicationReadinessDecision(PublicationDeviceStatus.Ready, PublicationBlockReason.None),
            _ => new PublicationReadinessDecision(PublicationDeviceStatus.Blocked, receipt.BlockReason),
        };
    }

    /// <summary>
    /// Empty verified strings stay empty, so receipts from before HashVerified still satisfy
    /// ValidateReceiptShape after normalizing.
    /// </summary>
    internal static PublicationReadinessReceipt NormalizeReceipt(PublicationReadinessReceipt receipt)
        => receipt with {
            Binding = Normalize(receipt.Binding),
            VerifiedContentHash = receipt.VerifiedContentHash.ToUpperInvariant(),
            VerifiedTemplateHash = receipt.VerifiedTemplateHash.ToUpperInvariant(),
            VerifiedRevision = receipt.VerifiedRevision.ToUpperInvariant(),
        };

    /// <summary>
    /// A withdrawal time and a non-None reason must appear together, as must a receipt and
    /// PcReceivedAt, and no timestamp that is present may be the default value; a null WithdrawnAt
    /// passes because a null nullable never equals default(DateTimeOffset).
    /// </summary>
    internal static void ValidateEntry(PublicationReadinessEntry entry)
    {
        if (entry is null || entry.Version != 1 ||
            entry.PublishedAt == default || entry.WithdrawnAt == default(DateTimeOffset) ||
            !Enum.IsDefined(entry.WithdrawalReason) ||
            (entry.WithdrawnAt is null) != (entry.WithdrawalReason == PublicationBlockReason.None) ||
            (entry.LatestReceipt is null) != (entry.PcReceivedAt is null) ||
            entry.PcReceivedAt == default(DateTimeOffset))
            throw new InvalidDataException("Invalid persisted publication receipt envelope.");
        var binding = Normalize(entry.Binding);
        var receipt = entry.LatestReceipt;
        if (receipt is not null)
        {
            // The stored receipt must name the same publication as its entry.
            if (Normalize(receipt.Binding) != binding)
                throw new InvalidDataException("Persisted publication receipt identity changed.");
            ValidateReceiptShape(binding, receipt);
        }
    }

    private static void ValidateReceiptShape(
        PublicationReadinessBinding expected, PublicationReadinessReceipt receipt)
    {
        // Rules for every stage: Unknown is never allowed, Blocked holds exactly when BlockReason
        // is not None, and each downloaded byte count lies between 0 and its expected size.
        if (receipt.Version != 1 ||
            receipt.Id == Guid.Empty || receipt.Sequence <= 0 ||
            receipt.DeviceObservedAt == default || !Enum.IsDefined(receipt.Stage) ||
            receipt.Stage == PublicationReceiptStage.Unknown ||
            !Enum.IsDefined(receipt.BlockReason) ||
            (receipt.Stage == PublicationReceiptStage.Blocked) == (receipt.BlockReason == PublicationBlockReason.None) ||
            receipt.DownloadedContentBytes < 0 ||
            receipt.DownloadedContentBytes > expected.ContentSizeBytes ||
            receipt.DownloadedTemplateBytes < 0 ||
            receipt.DownloadedTemplateBytes > expected.TemplateSizeBytes ||
            receipt.VerifiedContentHash is null || receipt.VerifiedTemplateHash is null ||
            receipt.VerifiedRevision is null)
            throw new InvalidDataException("Invalid device publication observation.");
        // Stages nest, Ready inside HashVerified inside Downloaded, so each later stage also meets
        // the earlier stages' rules. Example with sizes 1000 and 200: a Downloaded receipt must
        // report 1000 and 200 bytes, three empty verified strings and four false flags, while a
        // Downloading receipt may report 400 and 0.
        bool downloadComplete = receipt.Stage is PublicationReceiptStage.Downloaded or
            PublicationReceiptStage.HashVerified or PublicationReceiptStage.Ready;
        bool hashVerified = receipt.Stage is PublicationReceiptStage.HashVerified or
            PublicationReceiptStage.Ready;
        bool ready = receipt.Stage == PublicationReceiptStage.Ready;
        if (downloadComplete)
        {
            if (receipt.DownloadedContentBytes != expected.ContentSizeBytes ||
                receipt.DownloadedTemplateBytes != expected.TemplateSizeBytes)
                throw new InvalidDataException("The device has not downloaded both exact publication assets.");
        }
        // Before HashVerified the verified fields must be empty; from then on each must be a
        // 64-digit hex value equal to the expected one, ignoring case.
        if (hashVerified
            ? !HashEquals(expected.ContentHash, receipt.VerifiedContentHash) ||
              !HashEquals(expected.TemplateHash, receipt.VerifiedTemplateHash) ||
              !HashEquals(expected.Revision, receipt.VerifiedRevision)
            : receipt.VerifiedContentHash.Length != 0 || receipt.VerifiedTemplateHash.Length != 0 ||
              receipt.VerifiedRevision.Length != 0)
            throw new InvalidDataException("Publication hashes or signing revision have not been verified.");
        // Ready needs all four flags true and every other stage needs them all false, so a Blocked
        // receipt likewise carries false flags and empty hashes.
        if (ready
            ? !receipt.ContentOpenable || !receipt.TemplateOpenable ||
              !receipt.SigningLayoutValid || !receipt.LocalDocumentCommitted
            : receipt.ContentOpenable || receipt.TemplateOpenable ||
              receipt.SigningLayoutValid || receipt.LocalDocumentCommitted)
            throw new InvalidDataException("Ready requires openable PDFs, valid signing layout and a committed local document.");
    }

    /// <summary>
    /// The first failed check wins, in this order: authentication with an exact, case-sensitive
    /// device id; PinVerified and the PC certificate fingerprint; department permission, id and
    /// access revision; capability negotiation. Example: an authenticated device with PinVerified
    /// false and a wrong department gets PinNotVerified.
    /// </summary>
    private static PublicationBlockReason AdmissionReason(
        PublicationReadinessBinding binding, PublicationReceiptAdmission? admission)
    {
        if (admission is null || !admission.DeviceAuthenticated ||
            !string.Equals(admission.AuthenticatedDeviceId, binding.DeviceId, StringComparison.Ordinal))
            return PublicationBlockReason.DeviceNotAuthenticated;
        if (!admission.PinVerified ||
            !HashEquals(admission.VerifiedPcCertificateFingerprint, binding.PcCertificateFingerprint))
            return PublicationBlockReason.PinNotVerified;
        if (!admission.DepartmentAllowed || admission.DepartmentId != binding.DepartmentId ||
            admission.DepartmentAccessRevision != binding.DepartmentAccessRevision)
            return PublicationBlockReason.DepartmentDenied;
        if (!admission.CapabilityNegotiated) return PublicationBlockReason.CapabilityNotNegotiated;
        return PublicationBlockReason.None;
    }

    /// <summary>
    /// 1 to 128 ASCII characters, starting with a letter or digit and otherwise letters, digits,
    /// '-', '.' or '_'; "tab-01" passes, "-tab" does not.
    /// </summary>
    private static bool IsDeviceId(string? value)
        => value is { Length: > 0 and <= 128 } && char.IsAsciiLetterOrDigit(value[0]) &&
           value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    private static bool IsHash(string? value)
        => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Empty or malformed values never compare equal, even to each other, so blank verified fields
    /// cannot match.
    /// </summary>
    private static bool HashEquals(string? left, string? right)
        => IsHash(left) && IsHash(right) &&
           string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
}
