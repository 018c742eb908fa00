/*
 * Declares the shared contract for section views (client scope, busy state, cancellation, change
 * notification) and a three-state per-client status.
 */
using MyDataDocs.Core;

namespace MyDataDocs.App;

/// <summary>Κοινή συμπεριφορά των ενοτήτων.</summary>
internal interface ISectionView
{
    void SetScope(List<ClientInfo> clients, ClientInfo? selected);

    bool IsBusy { get; }

    void CancelWork();

    event EventHandler Changed;
}

/// <summary>Κατάσταση ανά πελάτη.</summary>
public enum ClientStatus
{
    Unknown,
    Ok,
    Error
}
