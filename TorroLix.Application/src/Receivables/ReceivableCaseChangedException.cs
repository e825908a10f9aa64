namespace TorroLix.Application.Receivables;

/// <summary>
/// Der bestätigte Vorgang ist in der Datenbank nicht mehr unverändert vorhanden 
/// (z. B. durch einen Import oder eine zweite Programminstanz).
/// </summary>
public sealed class ReceivableCaseChangedException : Exception
{
    /// <summary>
    /// Parameterless form supplies the complete user-facing text, which says the action was not
    /// carried out and the view will reload.
    /// </summary>
    public ReceivableCaseChangedException()
        : base("Der Vorgang wurde zwischenzeitlich geändert (z. B. durch einen Import oder in einer anderen "
               + "Programminstanz). Die Aktion wurde nicht ausgeführt. Die Ansicht wird neu geladen; bitte "
               + "prüfen Sie den aktuellen Stand und entscheiden Sie erneut.")
    {
    }

    public ReceivableCaseChangedException(string message) : base(message)
    {
    }

    public ReceivableCaseChangedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
