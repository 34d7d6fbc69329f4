/*
 * Declares a private nested record in the sync service that bundles two data sets with two hash
 * strings, so they can be handled together as one value.
 */
using System.Buffers;
using System.IO.Compression;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Channels;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;
using UiColor = Microsoft.Maui.Graphics.Color;

namespace LANBEVIA.App.Services;

public sealed partial class LanSyncService : IReceiptedSyncTransport, ISyncTransport, IRecurringSyncTransport, IAsyncDisposable
{
	/// <summary>
	/// Being a record, two instances are equal only when all four positional values are equal, each
	/// compared by its own type's equality.
	/// </summary>
	private sealed record SettingsResponse(LANBEVIADataSet Source, LANBEVIADataSet Data, string Hash, string LogoHash);
}
