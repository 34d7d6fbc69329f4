/*
 * Stores a profile's identity key/value map on disk as a protected JSON envelope, next to a
 * one-byte marker file and guarded by an exclusive lock file. InitializeFreshAsync writes the
 * marker and then a map with every policy key set to empty. Reads check the marker, size,
 * protection and profile scope, and return a copy. CompareExchangeAsync replaces the stored map
 * only while it still equals the expected one. Boundary passes only reading and compare-exchange
 * on to callers.
 */
using System.Text.Json;
using LANBEVIA.Core.Storage;
namespace LANBEVIA.Core.Services;
public sealed class ReplacementPcDestinationIdentityStore
{
  /// <summary>
  /// The 64 MiB limit (67,108,864 bytes) applies to the file being read and to the protected bytes
  /// being written; Web defaults use camelCase names when writing.
  /// </summary>
  private const int MaximumBytes=64*1024*1024;private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
  private readonly ReplacementPcDestinationProfileLocation _location;private readonly ILocalDataProtector _protector;
  private string Marker=>Path.Combine(_location.ProfileRoot,"lan-identity-configured.bin");
  public ReplacementPcIdentityBoundary Boundary=>new(ReadAsync,CompareExchangeAsync);
  public ReplacementPcDestinationIdentityStore(ReplacementPcDestinationProfileLocation location,ILocalDataProtector protector){ReplacementPcDestinationProfileService.ValidateLocation(location);_location=location;_protector=protector;}
  public async Task InitializeFreshAsync(CancellationToken token=default){using var gate=await LockAsync(token);
    // Any trace of an earlier setup stops initialization, so existing credentials are never
    // overwritten or reset.
    if(File.Exists(_location.IdentityPath)||File.Exists(Marker)||Directory.Exists(_location.WorkspaceRoot)||File.Exists(Path.Combine(_location.ProfileRoot,"launch-plan.json"))) throw new InvalidOperationException("Existing or previously prepared profile credentials will not be initialized or cleared.");
    // CreateNew fails if the marker already exists; WriteThrough and Flush(true) push the marker
    // to disk before the identity file is written.
    await using(var marker=new FileStream(Marker,FileMode.CreateNew,FileAccess.Write,FileShare.None,1,FileOptions.WriteThrough)){await marker.WriteAsync(new byte[]{1},token);marker.Flush(true);}
    // With replace false, the final move throws if an identity file somehow already exists.
    await WriteAsync(ReplacementPcIdentityPolicy.Keys.ToDictionary(key=>key,_=>"",StringComparer.Ordinal),false,token);
  }
  public async Task<IReadOnlyDictionary<string,string>> ReadAsync(CancellationToken token=default){using var gate=await LockAsync(token);return await ReadLockedAsync(token);}
  /// <summary>
  /// Both maps are copied before waiting on the lock, so changes the caller makes meanwhile have no
  /// effect; a mismatch returns false and writes nothing.
  /// </summary>
  public async Task<bool> CompareExchangeAsync(IReadOnlyDictionary<string,string> expected,IReadOnlyDictionary<string,string> desired,CancellationToken token=default){var before=ReplacementPcIdentityPolicy.Copy(expected);var after=ReplacementPcIdentityPolicy.Copy(desired);using var gate=await LockAsync(token);if(!ReplacementPcIdentityPolicy.Equal(before,await ReadLockedAsync(token)))return false;await WriteAsync(after,true,token);return true;}
  private async Task<Dictionary<string,string>> ReadLockedAsync(CancellationToken token){
    WorkspaceBackupArchive.RejectReparseAncestors(Marker);WorkspaceBackupArchive.RejectReparseAncestors(_location.IdentityPath);
    // The marker must be exactly one byte, and that byte must be 1.
    await using(var marker=new FileStream(Marker,FileMode.Open,FileAccess.Read,FileShare.Read)){var value=new byte[1];if(marker.Length!=1)throw new InvalidDataException("Invalid profile credential configuration marker.");await marker.ReadExactlyAsync(value.AsMemory(),token);if(value[0]!=1)throw new InvalidDataException("Invalid profile credential configuration marker.");}
    await using var input=new FileStream(_location.IdentityPath,FileMode.Open,FileAccess.Read,FileShare.Read);if(input.Length>MaximumBytes)throw new InvalidDataException("Profile credential store is too large.");
    var bytes=new byte[input.Length];await input.ReadExactlyAsync(bytes,token);
    // Only the no-op protector may read unprotected bytes.
    if(_protector is not NoOpLocalDataProtector&&!_protector.IsProtected(bytes))throw new InvalidDataException("Profile credential protection is missing.");
    // The envelope must have version 1, this location's ProfileId and a non-null map.
    try{var envelope=JsonSerializer.Deserialize<Envelope>(_protector.Unprotect(bytes),Json)??throw new InvalidDataException("Empty profile credential store.");if(envelope.Version!=1||envelope.ProfileId!=_location.ProfileId||envelope.Values is null)throw new InvalidDataException("Credential store belongs to another profile or has invalid scope.");return ReplacementPcIdentityPolicy.Copy(envelope.Values);}
    catch(JsonException ex){throw new InvalidDataException("Invalid profile credential store.",ex);}
  }
  private async Task WriteAsync(Dictionary<string,string> values,bool replace,CancellationToken token){
    var bytes=_protector.Protect(JsonSerializer.SerializeToUtf8Bytes(new Envelope(1,_location.ProfileId,values),Json));if(bytes.Length>MaximumBytes)throw new InvalidDataException("Profile credential store is too large.");
    var temporary=Path.Combine(_location.ProfileRoot,Guid.NewGuid().ToString("N")+".identity.tmp");WorkspaceBackupArchive.RejectReparseAncestors(temporary);WorkspaceBackupArchive.RejectReparseAncestors(_location.IdentityPath);
    // Cancellation is checked after the flush and before the move, so a cancelled write leaves the
    // previous file in place; finally removes the temporary file if it was never moved.
    try{await using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,bufferSize:4096,options:FileOptions.WriteThrough)){await output.WriteAsync(bytes,token);output.Flush(true);}token.ThrowIfCancellationRequested();File.Move(temporary,_location.IdentityPath,replace);}
    finally{if(File.Exists(temporary))File.Delete(temporary);}
  }
  /// <summary>
  /// The lock lasts for as long as the returned stream is open and is released when the caller
  /// disposes it. Opening with FileShare.None is retried every 10 ms on the listed sharing errors,
  /// until cancellation.
  /// </summary>
  private async Task<FileStream> LockAsync(CancellationToken token){var path=Path.Combine(_location.ProfileRoot,"lan-identity.lock");while(true){token.ThrowIfCancellationRequested();WorkspaceBackupArchive.RejectReparseAncestors(path);
      try{return new FileStream(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException ex) when((ex.HResult&0xffff)is 11 or 32 or 33)
      {await Task.Delay(10,token);}}}
  private sealed record Envelope(int Version,Guid ProfileId,Dictionary<string,string> Values);
}
