/*
 * Keeps the device id and "garrilin.lan." preferences in one encrypted, workspace-bound file,
 * served through ILanSyncPreferences Get/Set and through compare-and-exchange boundaries for
 * identity and reservation policy. A host profile is adopted once from existing preferences into a
 * folder under the workspace root. A destination profile keeps its identity keys in a separate
 * destination store and only optional policy values in the file. Every read or write of
 * preferences.bin happens while the exclusive preferences.lock is held. Set, reset and the
 * host-side exchanges take the identity mutation lease before that lock, while adoption takes the
 * lock first. Keys that are not stored fall back to the legacy preferences unless a customer reset
 * has been recorded.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App.Services; public sealed class ReplacementPcProtectedIdentityPreferences : ILanSyncPreferences
{
  /// <summary>
  /// Web defaults give camelCase property names and case-insensitive matching when the Envelope is
  /// read back.
  /// </summary>
  private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
  /// <summary>
  /// Holds the online reservation policy as exactly "0" or "1"; Policy rejects any other stored
  /// text.
  /// </summary>
  private const string ReservationsKey="garrilin.lan.task-reservations-v1";
  /// <summary>
  /// Written as "1" only by the customer reset. Its presence alone stops GetCore and Policy from
  /// falling back to the legacy preferences, so wiped values are not refilled from the old store.
  /// </summary>
  private const string CustomerResetKey="garrilin.lan.replacement-customer-reset-v1";
  private readonly LANBEVIAPathPolicy _paths;private readonly ILocalDataProtector _protector;
  /// <summary>
  /// _legacy is set only for host profiles and _destination only for destination profiles; most
  /// methods branch on _destination being null.
  /// </summary>
  private readonly ILanSyncPreferences? _legacy;private readonly ReplacementPcDestinationIdentityStore? _destination;private readonly string _folder;
  /// <summary>
  /// Cache of the last decrypted store: the ciphertext it came from, a protected "LANREAD1" proof,
  /// and the parsed envelope.
  /// </summary>
  private byte[]? _cachedCiphertext;private byte[]? _cachedKeyProof;private Envelope? _cachedEnvelope;
  private string Marker=>Path.Combine(_folder,"configured.bin");
  private string PreferencesFile=>Path.Combine(_folder,"preferences.bin");
  /// <summary>
  /// For a host the identity lives inside preferences.bin, while a destination reports a separate
  /// lan-identity.bin in its profile folder.
  /// </summary>
  public string IdentityFile=>_destination is null?PreferencesFile:Path.Combine(_folder,"lan-identity.bin");
  public string WorkspaceRoot=>_paths.RootFolder;
  public ReplacementPcIdentityBoundary Boundary=>new(ReadIdentityAsync,ExchangeIdentityAsync);
  public ReplacementPcPortablePolicyBoundary PolicyBoundary=>new(ReadPortablePolicyAsync,ExchangePortablePolicyAsync);
  /// <summary>
  /// True only for the same workspace root as compared by Same, and for the very same protector
  /// instance rather than an equal one.
  /// </summary>
  internal bool IsBoundTo(LANBEVIAPathPolicy paths,ILocalDataProtector protector)=>Same(paths.RootFolder,WorkspaceRoot)&&ReferenceEquals(protector,_protector);
  /// <summary>
  /// Refuses the no-op protector because the store must be encrypted, and runs the
  /// RejectReparseAncestors check on the profile folder before any file in it is used.
  /// </summary>
  private ReplacementPcProtectedIdentityPreferences(LANBEVIAPathPolicy paths,ILocalDataProtector protector,string folder,ILanSyncPreferences? legacy,ReplacementPcDestinationIdentityStore? destination)
  {if(protector is NoOpLocalDataProtector)throw new InvalidOperationException("Host LAN credentials require actual local encryption.");_paths=paths;_protector=protector;_folder=folder;_legacy=legacy;_destination=destination;WorkspaceBackupArchive.RejectReparseAncestors(folder);}
  /// <summary>
  /// Only identity keys are copied, so other LAN keys and the reservation policy keep coming from
  /// the legacy store through the fallbacks in GetCore and Policy.
  /// </summary>
  public static async Task<ReplacementPcProtectedIdentityPreferences> AdoptExistingHostAsync(LANBEVIAPathPolicy paths,ILocalDataProtector protector,ILanSyncPreferences existingPreferences,CancellationToken token=default)
  {
    ArgumentNullException.ThrowIfNull(existingPreferences);
    ReplacementPcProtectedIdentityPreferences owner=Host(paths,protector,existingPreferences);
    // Captured before CreateDirectory, so a folder that already existed but holds neither marker
    // nor store is refused below rather than reinitialised. An example is a folder left with only
    // preferences.lock by an interrupted run.
    bool folderExisted=Directory.Exists(owner._folder);
    Directory.CreateDirectory(owner._folder);
    FileStream gate=await owner.LockAsync(token);
    try
    {
      // A marker or store already present means an earlier adoption ran; it is opened and
      // validated, never rewritten, so it needs no mutation lease (a retired profile refuses one).
      if(File.Exists(owner.Marker)||File.Exists(owner.PreferencesFile)){await owner.ReadLockedAsync(token);return owner;}
      using FileStream mutation=await ReplacementPcIdentityMutationLease.AcquireAsync(paths,false,token);
      if(folderExisted)throw new IOException("Existing or incomplete protected identity profile will not be reinitialized.");
      // Missing keys read as "", so the snapshot always has one entry per identity key.
      Dictionary<string,string> original=ReplacementPcIdentityPolicy.Keys.ToDictionary(key=>key,key=>existingPreferences.Get(key,""),StringComparer.Ordinal);
      ValidateIdentity(original);
      // Reads every key a second time. Any difference means the source changed mid-copy, and the
      // call aborts before the marker or store is written.
      if(original.Any(pair=>existingPreferences.Get(pair.Key,"")!=pair.Value)) throw new InvalidOperationException("Existing identity changed during adoption. Nothing was replaced.");
      using FileStream marker=new(owner.Marker,FileMode.CreateNew,FileAccess.Write,FileShare.None,1,FileOptions.WriteThrough);
      // The one-byte marker is flushed to disk before the store exists, and ReadLockedAsync
      // demands exactly the byte 1 for a host.
      await marker.WriteAsync(new byte[]{1},token);marker.Flush(true);
      // With replace false, the move fails instead of overwriting if a preferences.bin appeared
      // meanwhile.
      await owner.WriteLockedAsync(original,false,token);
      return owner;
    }
    finally{await gate.DisposeAsync();}
  }
  /// <summary>
  /// Opens an already adopted host profile. The locked read fails unless the marker and a valid
  /// store for this workspace are present, and the lock is released before returning.
  /// </summary>
  public static async Task<ReplacementPcProtectedIdentityPreferences> OpenHostAsync(LANBEVIAPathPolicy paths,ILocalDataProtector protector,ILanSyncPreferences existingPreferences,CancellationToken token=default)
  {
    ReplacementPcProtectedIdentityPreferences owner=Host(paths,protector,existingPreferences);using FileStream gate=await owner.LockAsync(token);await owner.ReadLockedAsync(token);return owner;
  }
  public static async Task<ReplacementPcProtectedIdentityPreferences> OpenDestinationAsync(ReplacementPcDestinationProfileLocation location,ILocalDataProtector protector,CancellationToken token=default)
  {
    // Reading the destination store here makes an unreadable identity fail at open; the
    // preferences file itself is not read until first use.
    ReplacementPcDestinationProfileService.ValidateLocation(location);var destination=new ReplacementPcDestinationIdentityStore(location,protector);await destination.ReadAsync(token);
    return new(new LANBEVIAPathPolicy(location.WorkspaceRoot),protector,location.ProfileRoot,null,destination);
  }
  private static ReplacementPcProtectedIdentityPreferences Host(LANBEVIAPathPolicy paths,ILocalDataProtector protector,ILanSyncPreferences legacy)=>new(paths,protector,Path.Combine(paths.RootFolder,"replacement-pc-host-identity-v1"),legacy,null);
  /// <summary>
  /// Runs the core on the thread pool and blocks on it, so the blocking waits inside do not depend
  /// on the caller's synchronization context.
  /// </summary>
  public string Get(string key,string defaultValue)=>Task.Run(()=>GetCore(key,defaultValue)).GetAwaiter().GetResult();
  private string GetCore(string key,string defaultValue)
  {
    ValidateKey(key);
    if(_destination is not null&&ReplacementPcIdentityPolicy.Keys.Contains(key)){string value=_destination.ReadAsync().GetAwaiter().GetResult()[key];return string.IsNullOrEmpty(value)?defaultValue:value;}
    using var gate=LockAsync().GetAwaiter().GetResult();var data=ReadLockedAsync().GetAwaiter().GetResult();
    // Stored empty identity values, as left by a customer reset, read as defaultValue; other keys
    // return an empty string exactly as stored.
    if(data.TryGetValue(key,out string? v))return v.Length==0&&ReplacementPcIdentityPolicy.Keys.Contains(key)?defaultValue:v;
    // Example: after a reset, Get("garrilin.lan.x","d") finds no key but does find
    // CustomerResetKey, so it returns "d" without asking the legacy preferences.
    return data.ContainsKey(CustomerResetKey)?defaultValue:(_legacy?.Get(key,defaultValue)??defaultValue);
  }
  public void Set(string key,string value)=>Task.Run(()=>SetCore(key,value)).GetAwaiter().GetResult();
  private void SetCore(string key,string value)
  {
    ValidateKey(key);ArgumentNullException.ThrowIfNull(value);using var mutation=ReplacementPcIdentityMutationLease.AcquireAsync(_paths,_destination is not null).GetAwaiter().GetResult();
    // Optimistic loop: it takes a snapshot, builds the new map and retries whenever
    // CompareExchangeAsync reports that the store changed in between. The overwrite check runs on
    // each attempt against the freshest value.
    if(_destination is not null&&ReplacementPcIdentityPolicy.Keys.Contains(key)){while(true){var expectedValues=_destination.ReadAsync().GetAwaiter().GetResult();var values=expectedValues.ToDictionary(p=>p.Key,p=>p.Value);RefuseGeneratedIdentityOverwrite(key,expectedValues[key],value);values[key]=value;if(_destination.CompareExchangeAsync(expectedValues,values).GetAwaiter().GetResult())break;}return;}
    using var gate=LockAsync().GetAwaiter().GetResult();var data=ReadLockedAsync().GetAwaiter().GetResult();
    RefuseGeneratedIdentityOverwrite(key,data.GetValueOrDefault(key,""),value);
    // A destination's first write creates the marker before the store; from then on,
    // ReadLockedAsync treats a missing store as an error. replace is true only when a store
    // already exists.
    data[key]=value;if(_destination is not null&&!File.Exists(Marker)){using var marker=new FileStream(Marker,FileMode.CreateNew,FileAccess.Write,FileShare.None,1,FileOptions.WriteThrough);marker.WriteByte(1);marker.Flush(true);}WriteLockedAsync(data,File.Exists(PreferencesFile)).GetAwaiter().GetResult();
  }
  private async Task<IReadOnlyDictionary<string,string>> ReadIdentityAsync(CancellationToken token)
  {
    if(_destination is not null)return await _destination.ReadAsync(token);
    // ReadLockedAsync has already checked the host store. The projection keeps only the identity
    // keys and validates them again as a set.
    using var gate=await LockAsync(token);var values=await ReadLockedAsync(token);var identity=ReplacementPcIdentityPolicy.Keys.ToDictionary(key=>key,key=>values[key],StringComparer.Ordinal);ValidateIdentity(identity);return identity;
  }
  /// <summary>
  /// Host only; it refuses any workspace that already has handover state or a handover marker. Lock
  /// order is the mutation lease, then the hub runtime lock, then preferences.lock.
  /// </summary>
  internal async Task ResetAfterConfirmedCustomerResetAsync(string expectedDeviceId,Func<Task> removeStoppedCertificate,CancellationToken token)
  {
    if(_destination is not null)throw new InvalidOperationException("A prepared or imported destination cannot erase its handover identity. Prepare a new sibling profile.");
    using var mutation=await ReplacementPcIdentityMutationLease.AcquireAsync(_paths,false,token);
    var handoverDirectory=Path.Combine(_paths.RootFolder,"replacement-pc-handover-v1");
    foreach(string retirement in new[]{"state.json","configured.bin"})
    {
      string retirementPath=Path.Combine(handoverDirectory,retirement);
      WorkspaceBackupArchive.RejectReparseAncestors(retirementPath);
      // Customer reset must not erase handover evidence.
      if(File.Exists(retirementPath)) throw new InvalidOperationException("Customer reset cannot erase handover evidence. Prepare a new sibling profile instead.");
    }
    // Take the hub runtime lock before the preferences lock.
    string runtimeLockPath=Path.Combine(_paths.RootFolder,"replacement-pc-handover-v1","hub-runtime.lock");
    WorkspaceBackupArchive.RejectReparseAncestors(runtimeLockPath);
    using(var runtimeLock=new FileStream(runtimeLockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
    using(var gate=await LockAsync(token))
    {
      // Re-read while holding the lock.
      if((await ReadLockedAsync(token))["garrilin.device.id"]!=expectedDeviceId) throw new InvalidOperationException("The reset identity changed after confirmation. Nothing was reset.");
      // This is the last point where cancellation is honoured; once certificate removal starts,
      // the reset runs to the end.
      token.ThrowIfCancellationRequested();
      await removeStoppedCertificate();
      // Clear the identity only after the stopped certificate was removed.
      var values=ReplacementPcIdentityPolicy.Keys.ToDictionary(key=>key,_=>"",StringComparer.Ordinal);
      // This map replaces the whole store: every identity key becomes "", reservations are
      // disabled and the reset is recorded. Other LAN keys are dropped.
      values[ReservationsKey]="0";values[CustomerResetKey]="1";
      // CancellationToken.None keeps the write from being cancelled after the certificate is
      // already gone.
      await WriteLockedAsync(values,true,CancellationToken.None);
    }
  }
  /// <summary>
  /// Both maps must hold exactly the identity keys. The desired values overwrite only those keys
  /// and keep the rest of the store.
  /// </summary>
  private async Task<bool> ExchangeIdentityAsync(IReadOnlyDictionary<string,string> expected,IReadOnlyDictionary<string,string> desired,CancellationToken token)
  {
    ValidateIdentity(expected);ValidateIdentity(desired);var before=expected.ToDictionary(pair=>pair.Key,pair=>pair.Value,StringComparer.Ordinal);var after=desired.ToDictionary(pair=>pair.Key,pair=>pair.Value,StringComparer.Ordinal);
    if(_destination is not null)return await _destination.CompareExchangeAsync(expected,desired,token);
    using var mutation=await ReplacementPcIdentityMutationLease.AcquireAsync(_paths,false,token);using var gate=await LockAsync(token);var values=await ReadLockedAsync(token);
    // Example: if the expected device id is "A" but the store holds "B", the method returns false
    // without writing.
    if(before.Any(pair=>!values.TryGetValue(pair.Key,out string? current)||current!=pair.Value))return false;
    foreach(var pair in after)values[pair.Key]=pair.Value;await WriteLockedAsync(values,true,token);return true;
  }
  public async Task<ReplacementPcOperationalPolicy> ReadPortablePolicyAsync(CancellationToken token=default)
  {using var gate=await LockAsync(token);var values=await ReadLockedAsync(token);return Policy(values);}
  private async Task<bool> ExchangePortablePolicyAsync(ReplacementPcOperationalPolicy expected,ReplacementPcOperationalPolicy desired,CancellationToken token)
  {
    // Only the host takes the mutation lease here; a null using declaration disposes nothing.
    using var mutation=_destination is null?await ReplacementPcIdentityMutationLease.AcquireAsync(_paths,false,token):null;
    using var gate=await LockAsync(token);var values=await ReadLockedAsync(token);
    // Compares the policy derived from current values, including any legacy fallback, with the
    // policy the caller read.
    if(Policy(values)!=expected)return false;
    values[ReservationsKey]=desired.OnlineReservationsEnabled?"1":"0";
    if(_destination is not null&&!File.Exists(Marker)){using var marker=new FileStream(Marker,FileMode.CreateNew,FileAccess.Write,FileShare.None,1,FileOptions.WriteThrough);await marker.WriteAsync(new byte[]{1},token);marker.Flush(true);}
    await WriteLockedAsync(values,File.Exists(PreferencesFile),token);return true;
  }
  private ReplacementPcOperationalPolicy Policy(Dictionary<string,string> values)
  {
    // Lookup order is the stored value, then "0" if a reset is recorded, then the legacy store,
    // then "0". Example: with no stored value, no reset and legacy "1", reservations are enabled;
    // legacy "yes" throws below.
    var raw=values.GetValueOrDefault(ReservationsKey)??(values.ContainsKey(CustomerResetKey)?"0":_legacy?.Get(ReservationsKey,"0"))??"0";
    if(raw is not "0" and not "1")throw new InvalidDataException("Unknown authoritative reservation policy. Migration is blocked, not disabled.");
    return new(raw=="1");
  }
  /// <summary>
  /// Caller must hold preferences.lock. Returns a fresh copy, so editing the result never alters
  /// the cached envelope.
  /// </summary>
  private async Task<Dictionary<string,string>> ReadLockedAsync(CancellationToken token=default)
  {
    WorkspaceBackupArchive.RejectReparseAncestors(PreferencesFile);
    WorkspaceBackupArchive.RejectReparseAncestors(Marker);
    if(_destination is null){var marker=await File.ReadAllBytesAsync(Marker,token);if(marker.Length!=1||marker[0]!=1)throw new InvalidDataException("Invalid host identity marker.");}
    else if(!File.Exists(PreferencesFile))
    {
      // A destination's LAN policy is optional, but once configured or imported
      // a missing store is not turned into a fresh default-disabled store.
      if(File.Exists(Marker)||HasImportedPolicyEvidence)throw new IOException("Configured LAN policy preferences are missing; they will not be regenerated or disabled.");
      // An unconfigured destination without import evidence starts empty, and Policy reads that as
      // reservations disabled.
      return new(StringComparer.Ordinal);
    }
    using var input=new FileStream(PreferencesFile,FileMode.Open,FileAccess.Read,FileShare.Read);
    // The 32 MiB cap is checked before allocating, which also keeps the int cast in range.
    if(input.Length>32L*1024*1024)throw new InvalidDataException("LAN credential store is too large.");
    byte[] bytes=new byte[(int)input.Length];await input.ReadExactlyAsync(bytes,token);
    if(!_protector.IsProtected(bytes))throw new InvalidDataException("LAN credential protection is missing.");
    bool cached=_cachedCiphertext is not null&&_cachedCiphertext.AsSpan().SequenceEqual(bytes);
    // For a byte-identical file, the proof must still decrypt to "LANREAD1" before the cached
    // plaintext is reused. A protector that can no longer unprotect is not served cached values.
    if(cached&&(_cachedKeyProof is null||!_protector.Unprotect(_cachedKeyProof).AsSpan().SequenceEqual("LANREAD1"u8)))throw new CryptographicException("LAN preference cache key validation failed.");
    var (versionValue,workspaceValue,valuesValue)=cached?_cachedEnvelope??throw new InvalidDataException("LAN preference cache is incomplete."):JsonSerializer.Deserialize<Envelope>(_protector.Unprotect(bytes),Json)??throw new InvalidDataException("Empty LAN credential store.");
    // A store copied from another workspace root, or of any version other than 1, is refused.
    if(versionValue!=1||!Same(workspaceValue,WorkspaceRoot)||valuesValue is null)throw new InvalidDataException("LAN credentials belong to another workspace.");
    foreach(string key in valuesValue.Keys)ValidateKey(key);
    // Once a destination has imported an authoritative reservation policy,
    // deleting/replacing the LAN store may not silently turn that policy back
    // into the fresh-profile disabled default.
    if(HasImportedPolicyEvidence&&!valuesValue.ContainsKey(ReservationsKey))
      throw new InvalidDataException("Imported authoritative reservation policy is missing; it must not become default-disabled.");
    // Missing identity keys become null here and fail ValidateIdentity, while empty strings, as
    // after a reset, pass.
    if(_destination is null)ValidateIdentity(ReplacementPcIdentityPolicy.Keys.ToDictionary(key=>key,key=>valuesValue.GetValueOrDefault(key)!));
    if(!cached)
    {
      // The cache is filled only after every check has passed.
      byte[] proof=_protector.Protect("LANREAD1"u8);if(!_protector.IsProtected(proof))throw new InvalidDataException("LAN cache key proof is unprotected.");
      _cachedCiphertext=bytes;_cachedKeyProof=proof;_cachedEnvelope=new(versionValue,workspaceValue,valuesValue);
    }
    return new(valuesValue,StringComparer.Ordinal);
  }
  private async Task WriteLockedAsync(Dictionary<string,string> values,bool replace,CancellationToken token=default)
  {
    // Caps the store at 128 entries and 8,388,608 characters across all values, and rejects null
    // values.
    if(values.Count>128||values.Values.Any(v=>v is null)||values.Values.Sum(v=>(long)v.Length)>8388608)throw new InvalidDataException("LAN preference limit exceeded.");
    // The temporary file sits beside the store, so the move below is a rename within one folder.
    byte[] protectedBytes=_protector.Protect(JsonSerializer.SerializeToUtf8Bytes(new Envelope(1,WorkspaceRoot,values),Json));string temporary=Path.Combine(_folder,Guid.NewGuid().ToString("N")+".prefs.tmp");
    try
    {
      WorkspaceBackupArchive.RejectReparseAncestors(temporary);
      // WriteThrough plus Flush(true) puts the complete ciphertext on disk before it can replace
      // preferences.bin.
      using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){await output.WriteAsync(protectedBytes,token);output.Flush(true);}
      token.ThrowIfCancellationRequested();
      WorkspaceBackupArchive.RejectReparseAncestors(PreferencesFile);
      File.Move(temporary,PreferencesFile,replace);
    }
    finally{if(File.Exists(temporary))File.Delete(temporary);}
  }
  private async Task<FileStream> LockAsync(CancellationToken token=default)
  {
    // Retries every 10 ms while the HResult's low 16 bits are 11, 32 or 33; any other IOException
    // propagates. The returned stream is the lock and is released when disposed.
    string path=Path.Combine(_folder,"preferences.lock");for(;;){token.ThrowIfCancellationRequested();WorkspaceBackupArchive.RejectReparseAncestors(path);try{return new FileStream(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException ex) when((ex.HResult&0xFFFF) is 11 or 32 or 33)
    {await Task.Delay(10,token);}}
  }

  /// <summary>
  /// Example: on Windows, "C:\Work\" and "c:\work" compare equal after full-path expansion and
  /// trailing-separator trimming.
  /// </summary>
  private static bool Same(string? l,string? r)=>string.Equals(Path.GetFullPath(l!).TrimEnd('\\','/'),Path.GetFullPath(r!).TrimEnd('\\','/'),OperatingSystem.IsWindows()?StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal);
  /// <summary>
  /// Only "garrilin.device.id" and keys starting with "garrilin.lan." of at most 256 characters are
  /// accepted.
  /// </summary>
  private static void ValidateKey(string key)
  {if(key!="garrilin.device.id"&&(!key.StartsWith("garrilin.lan.",StringComparison.Ordinal)||key.Length>256))throw new InvalidOperationException("Only LAN preferences belong in this owner.");}
  /// <summary>
  /// Requires one non-null value per identity key, no other keys, and no more than 8,388,608
  /// characters in total.
  /// </summary>
  private static void ValidateIdentity(IReadOnlyDictionary<string,string> values)
  {if(values.Count!=ReplacementPcIdentityPolicy.Keys.Count||ReplacementPcIdentityPolicy.Keys.Any(key=>!values.TryGetValue(key,out string? value)||value is null)||values.Values.Sum(v=>(long)v.Length)>8388608)throw new InvalidDataException("Expected exactly the five LAN identity values.");}
  /// <summary>
  /// A guarded key may be written when its stored value is empty or identical, so a reset identity
  /// can be regenerated.
  /// </summary>
  private static void RefuseGeneratedIdentityOverwrite(string key,string existing,string desired){if((key=="garrilin.device.id"||key=="garrilin.lan.device.key")&&existing.Length>0&&existing!=desired)throw new InvalidOperationException("Existing device identity will not be overwritten by generated credentials.");}
  /// <summary>
  /// Host profiles never report import evidence; for a destination it is the presence of
  /// import-evidence.bin in the handover folder.
  /// </summary>
  private bool HasImportedPolicyEvidence=>_destination is not null&&File.Exists(Path.Combine(_paths.RootFolder,"replacement-pc-handover-v1","import-evidence.bin"));
  /// <summary>
  /// A store missing its root or values deserialises to null fields, and one missing its version
  /// gets 0; ReadLockedAsync rejects all of these.
  /// </summary>
  private sealed record Envelope(int Version,string? WorkspaceRoot,Dictionary<string,string>? Values);
}
