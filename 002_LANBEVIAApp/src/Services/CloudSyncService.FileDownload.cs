/*
 * Downloads one remote file to a local path using a Dropbox stream, a Google Drive stream or,
 * otherwise, an HTTP GET. Each branch writes through SyncedFileWriter while holding asset
 * ownership from the store.
 */
using LANBEVIA.App.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace LANBEVIA.App.Services;

public sealed partial class CloudSyncService : IBatchSyncTransport, IReceiptedSyncTransport
{
	/// <summary>
	/// Returns false only when the file is absent; other HTTP errors throw.
	/// </summary>
	public async Task<bool> TryDownloadFileAsync(
		string relativePath,
		string targetPath,
		CancellationToken cancellationToken = default)
	{
		if (IsDropbox)
		{
			await using var stream = await TryDownloadDropboxStreamAsync(relativePath, cancellationToken);
			if (stream is null)
			{
				return false;
			}

			// Ownership is taken only after a stream exists, so a missing file never acquires it.
			// It is held until the write completes.
			await using var ownership = await _store.AcquireAssetOwnershipAsync(cancellationToken);
			await SyncedFileWriter.WriteAsync(stream, targetPath, cancellationToken, ownership);
			return true;
		}

		if (IsGoogleDrive)
		{
			await using var driveStream = await TryDownloadGoogleDriveStreamAsync(relativePath, cancellationToken);
			if (driveStream is null)
			{
				return false;
			}

			await using var driveOwnership = await _store.AcquireAssetOwnershipAsync(cancellationToken);
			await SyncedFileWriter.WriteAsync(driveStream, targetPath, cancellationToken, driveOwnership);
			return true;
		}

		using var request = CreateRequest(HttpMethod.Get, relativePath);
		using var response = await SendCloudRequestAsync(request, cancellationToken);

		// A 404 is checked before EnsureSuccessStatusCode so a missing file returns false instead
		// of throwing.
		if (response.StatusCode == HttpStatusCode.NotFound)
		{
			return false;
		}

		response.EnsureSuccessStatusCode();
		await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
		await using var webOwnership = await _store.AcquireAssetOwnershipAsync(cancellationToken);
		await SyncedFileWriter.WriteAsync(responseStream, targetPath, cancellationToken, webOwnership);
		return true;
	}
}
