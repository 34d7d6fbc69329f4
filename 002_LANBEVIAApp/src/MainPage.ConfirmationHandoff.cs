using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
#if WINDOWS
using Microsoft.UI.Xaml;
#endif
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App;

public partial class MainPage
{
#if FOREIGN_FRAGMENT
    // Foreign fragment (another class's vocabulary): kept out of the build, see README.
    private bool ConfirmationMayStillBeSwallowedUnlocked(
        long attemptId)
    {
        if (_pendingConfirmationAttemptId == attemptId &&
            _pendingConfirmation != null &&
            ConfirmationSuccessRequiresApiAuthority(_pendingConfirmation))
        {
            return true;
        }

        if (_pendingConfirmationHandoffAttemptId == attemptId &&
            _pendingConfirmationHandoff != null)
        {
            var observation = SynchronizationDiagnostics
                .CreateConfirmationObservationContinuation(
                    _pendingConfirmationHandoff.TimestampUtc,
                    TimeSpan.FromSeconds(OriginalConfirmationPersistence.CommitVisibilityWaitSeconds));
            return observation.ShouldObserve;
        }

        return false;
    }
#endif

}
