/*
 * Supplies the German texts shown when the follow-up work list is empty: a title picked from the
 * selected filter value, and one fixed hint.
 */
using TorroLix.Application.Receivables;

namespace TorroLix.WinForms.Views.FollowUps;

internal static class FollowUpEmptyState
{
    /// <summary>Titel fuer leere Tagesarbeit, passend zum ausgewaehlten Filter.</summary>
    public static string Title(FollowUpWorkListFilter filter) => filter switch
    {
        FollowUpWorkListFilter.Open => "Keine offenen Wiedervorlagen.",
        FollowUpWorkListFilter.Overdue => "Keine überfälligen Wiedervorlagen.",
        FollowUpWorkListFilter.Today => "Heute sind keine Wiedervorlagen fällig.",
        FollowUpWorkListFilter.Upcoming => "Keine kommenden Wiedervorlagen.",
        FollowUpWorkListFilter.Done => "Keine erledigten oder entfallenen Wiedervorlagen.",
        _ => "Keine Wiedervorlagen vorhanden."
    };

    /// <summary>
    /// Shown beside every title, whatever the filter. Any filter value not listed in Title gets the
    /// generic title.
    /// </summary>
    public const string Hint =
        "Wiedervorlagen können an Forderungsvorgängen angelegt werden.";
}
