/*
 * Turns update outcomes into short localized messages for the UI. UpdateInstallationReceipt reads
 * a JSON receipt and checks the version and build it expected against what is running.
 * UpdatePresentationPolicy turns the result of an update check, or its exception, into a prompt
 * action plus text. For automatic checks it hides the results that only matter when the user
 * asked. All text passes through CustomerUiText with the caller's language, which defaults to
 * "English".
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace LANBEVIA.App.Services;

public static class UpdateInstallationReceipt
{
    public static string Describe(
        string json, string runningVersion, int runningBuild, string language = "English")
    {
        // Invalid JSON makes Parse throw. The document is disposed when the method returns.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var current = CustomerUiText.Format("Installed: {0}.", language, runningVersion);

        // Only a JSON true counts as success; a missing property, false, or the string "true" all
        // take the failure path.
        if (!root.TryGetProperty("Success", out var success) ||
            success.ValueKind != JsonValueKind.True)
        {
            // A string Message is shown as given; otherwise a generic failure text is used. Either
            // way the installed-version text follows.
            var message = root.TryGetProperty("Message", out var value) &&
                          value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : CustomerUiText.Get("Update did not complete.", language);
            return $"{message} {current}";
        }

        var expectedVersion = root.TryGetProperty("ExpectedVersion", out var expected) &&
                              expected.ValueKind == JsonValueKind.String
            ? expected.GetString()
            : null;
        // The build counts only if it is a JSON number that fits in an int; otherwise it is 0,
        // which turns off the build check below.
        var expectedBuild = root.TryGetProperty("ExpectedBuild", out var build) &&
                            build.ValueKind == JsonValueKind.Number &&
                            build.TryGetInt32(out var parsedBuild)
            ? parsedBuild
            : 0;
        // A successful receipt without an expected version cannot be checked, so only the
        // installed version is reported.
        if (expectedVersion is null) return current;
        // Versions are compared as exact strings, so expected "2.1" with running "2.1.0" fails.
        // With expected build 42 and running build 41 it also fails, but expected build 0 accepts
        // any build.
        if (runningVersion != expectedVersion ||
            (expectedBuild > 0 && runningBuild != expectedBuild))
        {
            return CustomerUiText.Get("The updated version is not running.", language) + " " + current;
        }

        return CustomerUiText.Get("Update verified.", language) + " " + current;
    }
}

public sealed record UpdatePresentationDecision(
    UpdatePromptAction Action,
    string Message,
    string ReleaseNotes = "");

public static class UpdatePresentationPolicy
{
    public static UpdatePresentationDecision ForSuccessfulCheck(
        UpdateCheckResult result, bool automatic, string language = "English")
    {
        // When no update is found, an automatic check hides its message and a manual check shows
        // it as an up-to-date alert.
        if (!result.UpdateAvailable)
        {
            var message = CustomerUiText.Format(
                "Version {0}. No update available.", language, result.CurrentVersion);
            return automatic
                ? new UpdatePresentationDecision(UpdatePromptAction.Hide, message)
                : new UpdatePresentationDecision(UpdatePromptAction.ShowUpToDateAlert, message);
        }

        return new UpdatePresentationDecision(
            UpdatePromptAction.ShowAvailablePrompt,
            CustomerUiText.Get("Update available.", language),
            CleanReleaseNotes(result.ReleaseNotes, language));
    }

    /// <summary>
    /// An automatic check hides a failure behind a generic text. A manual check shows the
    /// exception's message.
    /// </summary>
    public static UpdatePresentationDecision ForFailedCheck(
        Exception exception, bool automatic, string language = "English")
    {
        return automatic
            ? new UpdatePresentationDecision(
                UpdatePromptAction.Hide, CustomerUiText.Get("Update check unavailable.", language))
            : new UpdatePresentationDecision(
                UpdatePromptAction.ShowFailure,
                CustomerUiText.Format("Update failed: {0}", language, exception.Message));
    }

    private static string CleanReleaseNotes(string releaseNotes, string language)
    {
        // Null or whitespace notes become a generic placeholder; otherwise they are trimmed.
        return string.IsNullOrWhiteSpace(releaseNotes)
            ? CustomerUiText.Get("Update ready.", language)
            : releaseNotes.Trim();
    }
}
