/*
 * Shows the message's sender, subject, receipt time and any current assignment, and lists
 * candidate receivable cases that the user can narrow by customer or invoice text. The constructor
 * builds the sorted choice list once, and each keystroke in the search box rebinds the grid to a
 * filtered copy of it. Clicking OK, pressing Enter or double-clicking a row runs Accept, which
 * stores the chosen case id in SelectedCaseId and closes the dialog with OK.
 */
using TorroLix.Application.Communications;
using TorroLix.Application.Receivables;
using TorroLix.WinForms.Common;
using TorroLix.WinForms.Theming;

namespace TorroLix.WinForms.Views.Communications;

/// <summary>Durchsuchbare Auswahl der Forderung, der eine Nachricht manuell zugeordnet wird.</summary>
internal sealed partial class AssignCaseDialog : Form
{
    /// <summary>
    /// The property names must match the grid columns' DataPropertyName values, because binding
    /// finds them by name; amounts, dates and status are formatted once here.
    /// </summary>
    private sealed record CaseChoice(
        Guid ReceivableCaseId,
        string Customer,
        string Invoice,
        string OpenAmount,
        string DueDate,
        string Status);

    private readonly List<CaseChoice> _choices;

    public AssignCaseDialog(CommunicationDetail detail, IReadOnlyList<ReceivableWorkItem> cases)
    {
        ArgumentNullException.ThrowIfNull(detail);
        ArgumentNullException.ThrowIfNull(cases);

        InitializeComponent();
        UiStyler.StyleDialog(this, okButton, ButtonRole.Primary, cancelButton);
        UiStyler.StyleGrid(casesGrid);

        messageLabel.Text = $"Von: {detail.Sender}{Environment.NewLine}Betreff: {detail.Summary.Subject}{Environment.NewLine}Empfangen: {DisplayTexts.FormatLocal(detail.Summary.AtUtc)}" +
            (detail.Summary.CorrelationReason is { } reason ? $"{Environment.NewLine}Hinweis: {DisplayTexts.For(reason)}" : string.Empty) +
            (detail.Summary.ReceivableCaseId.HasValue ? $"{Environment.NewLine}Aktuell zugeordnet: {detail.Summary.CustomerName} – {detail.Summary.InvoiceNumber}. Die Zuordnung wird geändert und in beiden Vorgängen protokolliert." : string.Empty);

        // The case the message already belongs to is left out, so a reassignment always targets
        // another case; rows are ordered by customer ignoring case, then by invoice number
        // ordinally.
        _choices = cases
            .Where(c => detail.Summary.ReceivableCaseId is not { } current || c.ReceivableCaseId != current)
            .OrderBy(c => c.CustomerName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(c => c.InvoiceNumber, StringComparer.Ordinal)
            .Select(c => new CaseChoice(
                c.ReceivableCaseId,
                c.CustomerName,
                c.InvoiceNumber,
                DisplayTexts.FormatMoney(c.OpenAmount),
                DisplayTexts.FormatDate(c.DueDate),
                DisplayTexts.CaseStatus(c.CaseStatus, c.InvoiceStatus)))
            .ToList();
        ApplyFilter();
    }

    public Guid? SelectedCaseId { get; private set; }

    private void ApplyFilter()
    {
        // The text is trimmed, so "  4711 " matches any customer or invoice containing "4711"; an
        // empty filter shows every choice.
        var filter = searchTextBox.Text.Trim();
        casesGrid.DataSource = _choices
            .Where(c => filter.Length == 0
                || c.Customer.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                || c.Invoice.Contains(filter, StringComparison.CurrentCultureIgnoreCase))
            .ToList();
    }

    private void Accept()
    {
        // With no current row, for instance when the filter matches nothing, an error is shown and
        // the dialog stays open.
        if (casesGrid.CurrentRow?.DataBoundItem is not CaseChoice choice)
        {
            UserMessages.ShowError(this, "Bitte einen Vorgang auswählen.");
            return;
        }
        SelectedCaseId = choice.ReceivableCaseId;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void OnSearchTextChanged(object sender, EventArgs e) => ApplyFilter();

    private void OnOkButtonClick(object sender, EventArgs e) => Accept();

    private void OnCasesGridCellDoubleClick(object sender, DataGridViewCellEventArgs e)
    {
        // Double-clicks on the header report row index -1 and are ignored.
        if (e.RowIndex >= 0)
        {
            Accept();
        }
    }
}
