/*
 * Reports connectivity; internet access defaults to the online flag unless overridden.
 */
namespace LANBEVIA.Core.Sync;

public interface INetworkStatus
{
    bool IsOnline { get; }
    bool HasInternetAccess => IsOnline;
}
