using TorroLix.Domain.Receivables;

namespace TorroLix.Application.Receivables;

/// <summary>
/// Der aktive Filter der FU-Liste — steuert zugleich das Laden, denn nur „Erledigt" und „Alle" 
/// erfordern erledigte Punkte.
/// </summary>
public enum FollowUpWorkListFilter
{
    Open,
    Overdue,
    Today,
    Upcoming,
    Done,
    All,
}

/// <summary>
/// Der fachliche Zustand relativ zum Kalendertag. „Erledigt" ist Persistenz und gehört zum 
/// <see cref="FollowUpStatus"/>; die Kalenderstufen gelten nur für offene Punkte und sind abgeleitet.
/// </summary>
public enum FollowUpDueState
{
    /// <summary>
    /// Declaration order is the sort order of the list; Done must stay last.
    /// </summary>
    Overdue,
    Today,
    Upcoming,
    Done,
}
