using System.Text.Json.Serialization;
namespace LANBEVIA.Core.Services;
public sealed record ReplacementPcDestinationProfileLocation(Guid ProfileId,string PreservedWorkspaceRoot,string ProfileRoot)
{
  /// <summary>
  /// These paths are computed from ProfileRoot and are never serialized, so the stored JSON holds
  /// only the three constructor values.
  /// </summary>
  [JsonIgnore]
  public string WorkspaceRoot=>Path.Combine(ProfileRoot,"workspace");
  [JsonIgnore]
  public string IdentityPath=>Path.Combine(ProfileRoot,"lan-identity.bin");
  [JsonIgnore]
  public string PreferenceScope=>"garrilin.replacement-profile."+ProfileId.ToString("N");
  [JsonIgnore]
  public string LocalDataKeyName=>PreferenceScope+".localdata.v1.key";
}
// Repeat of ReplacementPcPreparedDestinationProfile, which is built from ReplacementPcDestinationProfiles.cs; kept out of the build.
#if LANBEVIA_REPEATED_DECLARATION
public sealed record ReplacementPcPreparedDestinationProfile(int Version,ReplacementPcDestinationProfileLocation Location,ReplacementPcDestination Destination,DateTimeOffset PreparedAt);
#endif
public sealed record ReplacementPcDestinationProfileConfirmation(Guid ProfileId,Guid DestinationInstallationId,string PreservedWorkspaceRoot);
