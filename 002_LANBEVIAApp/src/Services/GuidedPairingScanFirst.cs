/*
 * Lets a printed invitation QR be scanned before pairing. ChooseAsync scans, parses the credential
 * into a PC selection, asks the caller to confirm that PC and requires the confirmed PC to match.
 * GuidedPairingQrAttempt holds that selection for one attempt, all of its state under one lock:
 * Observe switches the session to the QR method and starts a scan once it reaches the Credentials
 * stage, ReadAsync returns the stored credential once before scanning live, and RequireCredential
 * checks that a QR request carries exactly that credential.
 */
namespace LANBEVIA.App.Services;

/// <summary>Holds an untrusted, confirmed transport until it is consumed by one exact pairing request.</summary>
public sealed class GuidedPairingQrSelection
{
    public NearbyPcSelection Pc { get; }
    /// <summary>
    /// Kept out of JSON output; ToString likewise omits it.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string Credential { get; }
    internal GuidedPairingQrSelection(NearbyPcSelection pc, string credential) { Pc = pc; Credential = credential; }
    public override string ToString() => "Untrusted QR PC selection";
}

/// <summary>Owns the nearby-first choice of a QR credential; at most one method prime can exist per attempt.</summary>
public sealed class GuidedPairingQrAttempt
{
    private readonly object _gate = new();
    private GuidedPairingQrSelection? _selected;
    private Task _prime = Task.CompletedTask;
    /// <summary>
    /// The first flag stays true until ReadAsync hands out the stored credential; _primed makes
    /// Observe act once per selection.
    /// </summary>
    private bool _initialCredentialAvailable, _primed;

    public void Select(GuidedPairingQrSelection? qr)
    {
        // A new selection can prime again; null disables priming and the stored credential.
        lock (_gate) { _selected = qr; _initialCredentialAvailable = qr is not null; _primed = false; }
    }

    public void Observe(GuidedPairingSession session, GuidedPairingSnapshot snapshot)
    {
        lock (_gate)
        {
            // Priming waits for an idle session at the Credentials stage with a PC selected.
            if (_selected is null || _primed || snapshot.IsBusy || snapshot.Stage != GuidedPairingStage.Credentials || snapshot.SelectedPc is null) return;
            GuidedPairingScanFirst.RequireMatch(snapshot.SelectedPc, _selected);
            _primed = true;
            session.SetMethod(GuidedPairingMethod.Qr);
            // Kept so DrainAsync can wait for the scan this started.
            _prime = session.ScanQrAsync();
        }
    }

    public async Task<string?> ReadAsync(NearbyPcSelection pc, Func<CancellationToken, Task<string?>> scan, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        lock (_gate)
            if (_selected is not null)
            {
                GuidedPairingScanFirst.RequireMatch(pc, _selected);
                // The first read returns the stored credential without scanning; later reads scan.
                if (_initialCredentialAvailable) { _initialCredentialAvailable = false; return _selected.Credential; }
            }
        var credential = await scan(token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // A rescanned credential replaces the selection only for a PC of QrOrigin source, after it
        // parses and matches that PC.
        if (credential is not null && pc.Hint.Source == GuidedPairingScanFirst.QrOrigin)
        {
            var verified = GuidedPairingScanFirst.Parse(credential);
            GuidedPairingScanFirst.RequireMatch(pc, verified);
            lock (_gate) _selected = verified;
        }
        return credential;
    }

    public void RequireCredential(GuidedPairingRequest request)
    {
        lock (_gate) if (_selected is not null && request.Method == GuidedPairingMethod.Qr)
            { GuidedPairingScanFirst.RequireMatch(request.Pc, _selected); if (_initialCredentialAvailable || request.Credential != _selected.Credential) throw new InvalidDataException("The current attempt did not consume this exact confirmed QR credential."); }
    }
    /// <summary>Idle UI consumers must observe this after cancellation or confirmation has settled.</summary>
    public Task DrainAsync() { lock (_gate) return _prime; }

    /// <summary>
    /// _prime is kept so DrainAsync can still wait for a started scan.
    /// </summary>
    public void Clear() { lock (_gate) { _selected = null; _initialCredentialAvailable = false; _primed = false; } }
}

public static class GuidedPairingScanFirst
{
    /// <summary>
    /// Parse tags QR PCs as Manual, so ReadAsync treats any Manual PC as QR-origin.
    /// </summary>
    public const NearbyPcSource QrOrigin = NearbyPcSource.Manual;

    /// <summary>Reads one printed credential, validates the exact PC, and waits until the caller has confirmed that PC.</summary>
    public static async Task<GuidedPairingQrSelection?> ChooseAsync(Func<CancellationToken, Task<string?>> scan,
        Func<NearbyPcSelection, CancellationToken, Task<NearbyPcSelection?>> confirm, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(scan); ArgumentNullException.ThrowIfNull(confirm);
        token.ThrowIfCancellationRequested();
        var credential = await scan(token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // A null scan or confirmation ends the choice with null.
        if (credential is null) return null;
        var qr = Parse(credential);
        var confirmed = await confirm(qr.Pc, token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        if (confirmed is null) return null;
        // The confirmed PC may differ from the one offered, so it must still match the QR's
        // endpoint and key.
        RequireMatch(confirmed, qr);
        return new GuidedPairingQrSelection(confirmed, credential);
    }

    public static GuidedPairingQrSelection Parse(string credential)
    {
        var qr = LanInvitationQr.Parse(credential);
        // Throws when the QR's endpoint or certificate pin does not yield a PC.
        var pc = GuidedPairingManualPc.Parse(qr.Endpoint, qr.CertificateFingerprint, "QR PC") ?? throw new InvalidDataException("Invitation QR endpoint/pin is invalid.");
        return new GuidedPairingQrSelection(new NearbyPcSelection(pc.Hint with { Source = NearbyPcSource.Manual, ServiceInstance = "invitation-qr" }), credential);
    }

    public static void RequireMatch(NearbyPcSelection pc, GuidedPairingQrSelection qr)
    {
        ArgumentNullException.ThrowIfNull(pc); ArgumentNullException.ThrowIfNull(qr);
        // The endpoint is compared as exact text, then the fingerprints by key.
        if (pc.Endpoint != qr.Pc.Endpoint || !LanSecurity.KeysMatch(pc.Hint.AdvertisedCertificateFingerprint, qr.Pc.Hint.AdvertisedCertificateFingerprint))
            throw new InvalidDataException("Invitation QR does not belong to the confirmed PC.");
    }
}
