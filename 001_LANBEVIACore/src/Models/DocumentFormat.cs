/*
 * Describes a document format by key, display name, extension and MIME type, normalizing the
 * extension when the positional constructor runs.
 */
using System;
using System.Security;

namespace LANBEVIA.Core.Models
{
    public sealed record DocumentFormat(string Key, string DisplayName, string Extension, string MimeType)
    {
        public string Key { get; init; } = Key;
        public string DisplayName { get; init; } = DisplayName;
        public string MimeType { get; init; } = MimeType;
        /// <summary>
        /// Normalizes the constructor argument, so " PDF " is stored as ".pdf".
        /// </summary>
        public string Extension { get; init; } = NormalizeExtension(Extension);
        public static string NormalizeExtension(string extension)
        {
            // Null, empty or whitespace-only extensions throw rather than becoming a bare ".".
            if (string.IsNullOrWhiteSpace(extension))
            {
                throw new ArgumentException("Extension is required.", nameof(extension));
            }

            var normalized = extension.Trim().ToLowerInvariant();
            // Adds a dot only when it is missing, so ".Docx" becomes ".docx".
            return normalized.StartsWith('.') ? normalized : $".{normalized}";
        }
    }
}
