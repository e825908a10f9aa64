using TorroLix.Domain.Communications;

namespace TorroLix.WinForms.Views.Communications;

internal sealed partial class CommunicationsView
{
    /// <summary>
    /// Sync and its cancel follow the running sync; assigning needs a selected incoming message,
    /// unassigning an assigned one, and the delivery confirmations a send with unclear outcome.
    /// </summary>
    private void UpdateButtons()
    {
        var syncing = _syncCancellation is not null;
        var idle = !_busy;
        var inbound = _detail?.Summary.Direction == CommunicationDirection.Inbound;

        syncButton.Enabled = !syncing;
        cancelSyncButton.Enabled = syncing;
        assignButton.Enabled = idle && inbound;
        unassignButton.Enabled = idle && inbound && _detail!.Summary.ReceivableCaseId is not null;
        confirmSentButton.Enabled = confirmNotSentButton.Enabled = idle && _detail is { CanResolveDelivery: true };
    }
}
