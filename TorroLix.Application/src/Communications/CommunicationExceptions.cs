using TorroLix.Domain.Communications;

namespace TorroLix.Application.Communications;

/// <summary>
/// Der Entwurf passt nicht mehr zum Stand des Vorgangs, des Empfängers oder der beantworteten Nachricht.
/// </summary>
public sealed class DraftOutdatedException : Exception
{
    public DraftOutdatedException()
        : base("Der Vorgang wurde seit der Freigabe geändert. Es wurde nichts versendet; bitte den Entwurf "
               + "prüfen und erneut freigeben.")
    {
    }

    public DraftOutdatedException(string message)
        : base(message)
    {
    }
}

/// <summary>Der Versand ist für diesen Vorgang gesperrt (<see cref="OutboundMailPolicy"/>).</summary>
public sealed class OutboundMailBlockedException : Exception
{
    public OutboundMailBlockedException(OutboundBlockReason reason)
        : base(TextOf(reason))
    {
        Reason = reason;
    }

    public OutboundBlockReason Reason { get; }

    /// <summary>Der Text für die Sperre, in der Sprache der Anwender.</summary>
    public static string TextOf(OutboundBlockReason reason) => reason switch
    {
        OutboundBlockReason.InvoicePaid => "Die Rechnung ist bezahlt; es wird keine Nachricht versendet.",
        OutboundBlockReason.CaseClosed => "Der Vorgang ist abgeschlossen; es wird keine Nachricht versendet.",
        OutboundBlockReason.MissingFromSource => "Die Rechnung fehlt im letzten Quellbestand; bitte zuerst die Quelle prüfen.",
        OutboundBlockReason.Disputed => "Für den Vorgang ist ein Streitfall offen; eine Zahlungserinnerung ist gesperrt.",
        OutboundBlockReason.PaymentPromiseActive => "Es besteht ein laufendes Zahlungsversprechen; eine Zahlungserinnerung ist gesperrt.",
        OutboundBlockReason.NotDueForReminder => "Für den Vorgang ist derzeit keine Zahlungserinnerung fällig.",
        _ => "Der Versand ist für diesen Vorgang gesperrt."
    };
}

/// <summary>Für den Versand oder den Abruf ist kein Postfach eingerichtet.</summary>
public sealed class MailboxNotConfiguredException : Exception
{
    public MailboxNotConfiguredException()
        : base("Es ist kein Postfach eingerichtet. Bitte unter Einstellungen → Postfach einrichten.")
    {
    }
}

/// <summary>Die Nachricht wurde zwischenzeitlich geändert; die Aktion wurde nicht ausgeführt.</summary>
public sealed class CommunicationChangedException : Exception
{
    public CommunicationChangedException()
        : base("Die Nachricht wurde zwischenzeitlich geändert. Die Aktion wurde nicht ausgeführt; die Ansicht "
               + "wird neu geladen.")
    {
    }
}
