/*
 * Immutable records carrying an upload's request, per-role verified byte counts, session state,
 * finalization proof and size limits.
 */
using System;
using System.Collections.Generic;
namespace LANBEVIA.App.Services;
public sealed record LanUploadRequest(LanUploadBinding Binding,IReadOnlyList<LanUploadAsset> Assets,LanUploadEnvelope Envelope);
public sealed record LanUploadOffset(LanUploadAssetRole Role,long VerifiedBytes);
public sealed record LanUploadSession(Guid SessionId,string DescriptorHash,int ChunkBytes,IReadOnlyList<LanUploadOffset> Offsets,bool Finalized);
public sealed record LanUploadProof(int Version,Guid SessionId,string AuthenticatedDeviceId,LanUploadBinding Binding,string DescriptorHash,IReadOnlyList<LanUploadAsset> Assets,DateTimeOffset FinalizedAt);
public sealed record LanUploadLimits{
    /// <summary>
    /// Defaults: 256 KiB chunks, 512 MiB per asset, 1 GiB per session, 2 GiB store.
    /// </summary>
    public int ChunkBytes{get;init;}=256*1024;
    public long MaximumAssetBytes{get;init;}=512*1024*1024;
    public long MaximumSessionBytes{get;init;}=1024L*1024*1024;
    /// <summary>
    /// The 2L literal makes the product long, because 2147483648 in int would overflow past
    /// int.MaxValue.
    /// </summary>
    public long MaximumStoreBytes{get;init;}=2L*1024*1024*1024;
    public int MaximumSessions{get;init;}=32;
    public TimeSpan IncompleteLifetime{get;init;}=TimeSpan.FromDays(2);
}
