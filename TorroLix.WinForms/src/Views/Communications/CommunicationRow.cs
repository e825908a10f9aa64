/*
 * Flattens a communication list item into localized display strings for the list grid, and keeps
 * the source item in Item so handlers can reach the underlying data.
 */
using TorroLix.Application.Communications;
using TorroLix.Domain.Communications;
using TorroLix.WinForms.Common;

namespace TorroLix.WinForms.Views.Communications;

/// <summary>Anzeigezeile für die Kommunikationsliste – lokalisiert, aber ohne Domänenlogik.</summary>
internal sealed class CommunicationRow
{
    public required Guid MessageId { get; init; }
    /// <summary>
    /// Local clock time: From converts the UTC timestamp with ToLocalTime and keeps only the
    /// DateTime, so the offset is dropped.
    /// </summary>
    public required DateTime At { get; init; }
    public required string Direction { get; init; }
    public required string Counterpart { get; init; }
    public required string Subject { get; init; }
    public required string Customer { get; init; }
    public required string Invoice { get; init; }
    public required string Assignment { get; init; }
    public required string Status { get; init; }
    public required CommunicationListItem Item { get; init; }

    public static CommunicationRow From(CommunicationListItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // A missing customer or invoice becomes an empty string. Outbound messages are always
        // shown as belonging to a case; inbound ones show the assignment source, and any value
        // other than automatic or manual is shown as unassigned. Status prefers the delivery
        // status; without one, complete or text-less content leaves the column blank and any other
        // content status is shown.
        return new CommunicationRow
        {
            MessageId = item.MessageId,
            At = item.AtUtc.ToLocalTime().DateTime,
            Direction = DisplayTexts.For(item.Direction),
            Counterpart = item.Counterpart,
            Subject = item.Subject,
            Customer = item.CustomerName ?? string.Empty,
            Invoice = item.InvoiceNumber ?? string.Empty,
            Assignment = item.Direction == CommunicationDirection.Outbound
                ? "Vorgang"
                : item.AssignmentSource switch
                {
                    CommunicationAssignmentSource.Automatic => "Automatisch",
                    CommunicationAssignmentSource.Manual => "Manuell",
                    _ => "Unzugeordnet",
                },
            Status = item.DeliveryStatus is { } delivery
                ? DisplayTexts.For(delivery)
                : item.ContentStatus is MessageContentStatus.Complete or MessageContentStatus.NoText
                    ? string.Empty
                    : DisplayTexts.For(item.ContentStatus),
            Item = item,
        };
    }
}
