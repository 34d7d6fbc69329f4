/*
 * Turns a document's areas, confirmations and recurrence settings into one JSON string, together
 * with the editor's selection, pending move or resize, day preview and language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App.Services;

internal static class FieldOverlayStamp
{
    /// <summary>
    /// With a null document, each document-derived field is written as null. Confirmations keep
    /// only their area ids. Selected ids are sorted, so the same set chosen in any order gives the
    /// same string.
    /// </summary>
    public static string Create(
        LANBEVIADocument? document,
        Guid? selectedAreaId = null,
        IEnumerable<Guid>? selectedIds = null,
        SignatureArea? pendingResizedArea = null,
        SignatureArea? pendingMovedArea = null,
        IReadOnlyDictionary<int, List<Guid>>? previewDayAreas = null,
        bool multiSelect = false,
        string? language = "English",
        string? recurringPreparationSelection = null) => System.Text.Json.JsonSerializer.Serialize(new
    {
        documentId = document?.Id,
        areas = document?.Areas,
        confirmations = document?.Confirmations.Select(confirmation => new { confirmation.AreaId, confirmation.CheckedAreaIds }),
        recurrenceEnabled = document?.RecurrenceEnabled,
        recurrenceWorkDate = document?.RecurrenceWorkDate,
        recurrenceSchedule = CalendarSchedulePolicy.Identity(document?.RecurrenceSchedule),
        recurrenceDayAreaIds = document?.RecurrenceDayAreaIds,
        recurrenceDayAreaGroups = document?.RecurrenceDayAreaGroups,
        selectedAreaId,
        selectedIds = (selectedIds ?? Array.Empty<Guid>()).Order().ToArray(),
        pendingResizedArea,
        pendingMovedArea,
        previewDayAreas,
        multiSelect,
        language,
        recurringPreparationSelection
    });
}
