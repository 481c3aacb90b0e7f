/*
 * Enumerates three states a proxy can hold, starting from Unconfirmed.
 */
namespace AffinityGrid.Core
{
    public enum ProxyState
    {
        Unconfirmed,
        Confirmed,
        PendingReconfirmation
    }
}
