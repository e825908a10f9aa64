namespace TorroLix.Domain.Invoices;

/// <summary>
/// Fälligkeitsberechnung auf der Zeitachse als expliziter Aufruf
/// (vgl. <see cref="Invoice.GetDaysOverdue"/>).
/// </summary>
public static class DueDates
{
    /// <summary>
    /// Überfälligkeitstage am Anzeigestichtag: 0 bis einschließlich zum Fälligkeitsdatum,
    /// danach je ein Tag pro abgelaufenem Kalendertag.
    /// </summary>
    public static int DaysOverdue(DateOnly dueDate, DateOnly today) =>
        today <= dueDate ? 0 : today.DayNumber - dueDate.DayNumber;
}
