/*
 * Declares the shared enums of the core model: document and sync states, calendar and field
 * presets, department icons, publication outcomes, recurring-task results, settings history kinds
 * and signing roles. Only DepartmentIconKind assigns numbers. Every other enum takes implicit
 * values from 0 in declaration order. So its first member is also its default value, and inserting
 * a member anywhere but the end shifts the numbers of every member after it.
 */
namespace LANBEVIA.Core.Models;

/// <summary>
/// Draft is 0 and Finalizing, placed last, is 6, so Finalizing's number does not follow its name's
/// place in any workflow.
/// </summary>
public enum DocumentStatus { Draft, ReadyToSign, Signed, Synced, Hidden, Archived, Finalizing }

public enum CalendarScheduleKind { Weekdays, ExactDates }

/// <summary>
/// Values 0 to 11 are general icons. From 100 the icons come in blocks of ten, each starting at a
/// multiple of ten and counting up implicitly. So Cooking01 is 110, Cooking05 is 114 and Cooking10
/// is 119, just before Cleaning01 at 120.
/// </summary>
public enum DepartmentIconKind
{
    Building = 0, Documents = 1, Folder = 2, Sections = 3, Team = 4, Signing = 5,
    Quality = 6, Schedule = 7, Cloud = 8, Devices = 9, Storage = 10, Secure = 11,

    /// <summary>
    /// Numbers 12 to 99 are unassigned. A member added without a value continues from the one
    /// before it, so a new block must set its own start, as each block here does.
    /// </summary>
    Packing01 = 100, Packing02, Packing03, Packing04, Packing05,
    Packing06, Packing07, Packing08, Packing09, Packing10,

    Cooking01 = 110, Cooking02, Cooking03, Cooking04, Cooking05,
    Cooking06, Cooking07, Cooking08, Cooking09, Cooking10,

    Cleaning01 = 120, Cleaning02, Cleaning03, Cleaning04, Cleaning05,
    Cleaning06, Cleaning07, Cleaning08, Cleaning09, Cleaning10,

    ChickenButcher01 = 130, ChickenButcher02, ChickenButcher03, ChickenButcher04, ChickenButcher05,
    ChickenButcher06, ChickenButcher07, ChickenButcher08, ChickenButcher09, ChickenButcher10,

    PigButcher01 = 140, PigButcher02, PigButcher03, PigButcher04, PigButcher05,
    PigButcher06, PigButcher07, PigButcher08, PigButcher09, PigButcher10,

    CowButcher01 = 150, CowButcher02, CowButcher03, CowButcher04, CowButcher05,
    CowButcher06, CowButcher07, CowButcher08, CowButcher09, CowButcher10,

    Sausage01 = 160, Sausage02, Sausage03, Sausage04, Sausage05,
    Sausage06, Sausage07, Sausage08, Sausage09, Sausage10,

    Tumbler01 = 170, Tumbler02, Tumbler03, Tumbler04, Tumbler05,
    Tumbler06, Tumbler07, Tumbler08, Tumbler09, Tumbler10,

    CutterRoom01 = 180, CutterRoom02, CutterRoom03, CutterRoom04, CutterRoom05,
    CutterRoom06, CutterRoom07, CutterRoom08, CutterRoom09, CutterRoom10,

    Freezer01 = 190, Freezer02, Freezer03, Freezer04, Freezer05,
    Freezer06, Freezer07, Freezer08, Freezer09, Freezer10,

    Commissioning01 = 200, Commissioning02, Commissioning03, Commissioning04, Commissioning05,
    Commissioning06, Commissioning07, Commissioning08, Commissioning09, Commissioning10,

    MeatFlattener01 = 210, MeatFlattener02, MeatFlattener03, MeatFlattener04, MeatFlattener05,
    MeatFlattener06, MeatFlattener07, MeatFlattener08, MeatFlattener09, MeatFlattener10,

    Weighing01 = 220, Weighing02, Weighing03, Weighing04, Weighing05,
    Weighing06, Weighing07, Weighing08, Weighing09, Weighing10,

    Dispatch01 = 230, Dispatch02, Dispatch03, Dispatch04, Dispatch05,
    Dispatch06, Dispatch07, Dispatch08, Dispatch09, Dispatch10,

    CrateWasher01 = 240, CrateWasher02, CrateWasher03, CrateWasher04, CrateWasher05,
    CrateWasher06, CrateWasher07, CrateWasher08, CrateWasher09, CrateWasher10,

    ColdStorage01 = 250, ColdStorage02, ColdStorage03, ColdStorage04, ColdStorage05,
    ColdStorage06, ColdStorage07, ColdStorage08, ColdStorage09, ColdStorage10,

    PackingMachine01 = 260, PackingMachine02, PackingMachine03, PackingMachine04, PackingMachine05,
    PackingMachine06, PackingMachine07, PackingMachine08, PackingMachine09, PackingMachine10,

    IndustrialSmoker01 = 270, IndustrialSmoker02, IndustrialSmoker03, IndustrialSmoker04, IndustrialSmoker05,
    IndustrialSmoker06, IndustrialSmoker07, IndustrialSmoker08, IndustrialSmoker09, IndustrialSmoker10,

    MixedButcher01 = 280, MixedButcher02, MixedButcher03, MixedButcher04, MixedButcher05,
    MixedButcher06, MixedButcher07, MixedButcher08, MixedButcher09, MixedButcher10,

    Technical01 = 290, Technical02, Technical03, Technical04, Technical05,
    Technical06, Technical07, Technical08, Technical09, Technical10,

    Office01 = 300, Office02, Office03, Office04, Office05,
    Office06, Office07, Office08, Office09, Office10,

    SchnitzelBreading01 = 310, SchnitzelBreading02, SchnitzelBreading03, SchnitzelBreading04, SchnitzelBreading05,
    SchnitzelBreading06, SchnitzelBreading07, SchnitzelBreading08, SchnitzelBreading09, SchnitzelBreading10,

    /// <summary>
    /// The three knife icons take single numbers after the last block: SchnitzelBreading10 ends at
    /// 319, so 320 to 322 follow with no overlap.
    /// </summary>
    BeefKnife   = 320,
    PorkKnife   = 321,
    MeatCleaver = 322
}

public enum SignatureAreaKind { Signature, Name, Text, Date, Done }

public enum DocumentFieldPreset { Balanced, LargeSignature, CompactChecks }

/// <summary>
/// None is 0, so a reason left at its default value reads as None.
/// </summary>
public enum PublicationBlockReason
{
    None,
    PdfMissing,
    HashMismatch,
    TemplateStale,
    PdfNotOpenable,
    UnsupportedFields,
    DepartmentDenied,
    LocalSaveFailed,
    StorageUnavailable,
    DeviceNotAuthenticated,
    PinNotVerified,
    CapabilityNotNegotiated,
    IdentityChanged,
    EvidenceInvalid,
    Withdrawn
}

public enum PublicationDeviceStatus
{
    NotPublished,
    Published,
    Downloading,
    Downloaded,
    HashVerified,
    Ready,
    Blocked,
    Withdrawn,
    IdentityChanged
}

/// <summary>
/// Shares several names with PublicationDeviceStatus but not their numbers: Downloading is 2 there
/// and 1 here, and Ready is 5 there and 4 here. Converting between the two must therefore go by
/// name or an explicit mapping, not a numeric cast.
/// </summary>
public enum PublicationReceiptStage { Unknown, Downloading, Downloaded, HashVerified, Ready, Blocked }

/// <summary>
/// Retry is 0, so it is also the default disposition.
/// </summary>
public enum RecurringAdmissionDisposition { Retry, Accepted, NeedsReview, Invalid, Duplicate }

public enum RecurringTaskResolution { Open, Missed, Closed }

public enum SettingsHistoryKind
{
    CompanyName,
    CompanyLogo,
    DepartmentName,
    DepartmentVisibility,
    FieldDefaults,
    Schedule,
    OutputLocation
}

/// <summary>
/// Applied is 0, so a status left at its default value reads as Applied.
/// </summary>
public enum SettingsHistoryRestoreStatus
{
    Applied,
    Conflict,
    RevisionRequired,
    NotAvailable,
    Failed,
    AppliedHistoryUnavailable
}

public enum SigningStepRole { Worker, Reviewer, Witness }

/// <summary>
/// Pending is 0 and is the default state; Removed is 6.
/// </summary>
public enum SyncState { Pending, InProgress, Synced, Failed, Blocked, Conflict, Removed }
