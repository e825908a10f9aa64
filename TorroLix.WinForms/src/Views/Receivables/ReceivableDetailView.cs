/*
 * Shows one receivable either as a centered message or as a split view, with a table of labelled
 * facts on the left and an event timeline on the right. The constructor fills the facts table
 * through AddFact, which places two caption/value pairs per row and stores each value label under
 * its Fact key. FinishFacts then closes the layout. ShowDetail writes every value through
 * SetValue, refills the timeline and makes the split visible. ShowMessage hides the split and
 * shows the label again.
 */
using System.Drawing;
using System.Windows.Forms;
using TorroLix.Application.Receivables;
using TorroLix.Domain.Receivables.Workflow;
using TorroLix.WinForms.Common;
using TorroLix.WinForms.Theming;

namespace TorroLix.WinForms.Views.Receivables;

/// <summary>
/// Detailansicht einer Forderung: Stammfacten plus Timeline (Lesezugriff).
/// </summary>
internal sealed class ReceivableDetailView : UserControl
{
    /// <summary>
    /// Number of facts per table row. It is also the column step per fact, because each fact uses
    /// two cells (caption and value), which is why the designer table has 4 columns.
    /// </summary>
    private const int FactColumns = 2;

    private enum Fact
    {
        NextAction,
        Priority,
        ActionReason,
        Customer,
        CustomerEmail,
        InvoiceNumber,
        InvoiceDate,
        DueDate,
        DaysOverdue,
        OriginalAmount,
        OpenAmount,
        InvoiceStatus,
        CaseStatus,
        PausedUntil,
        CollectionAction,
        FollowUp,
        SourceStatus,
        ImportNote
    }

    /// <summary>
    /// Filled only by AddFact. SetValue throws KeyNotFoundException for any Fact that was never
    /// added.
    /// </summary>
    private readonly Dictionary<Fact, Label> _values = [];
    /// <summary>
    /// Running index of added facts; AddFact derives the next cell from it.
    /// </summary>
    private int _factCount;

    private System.ComponentModel.IContainer? components;
    private SplitContainer contentSplit = null!;
    private GroupBox factsGroupBox = null!;
    private TableLayoutPanel factsTable = null!;
    private GroupBox timelineGroupBox = null!;
    private ListView timelineListView = null!;
    private ColumnHeader timeColumn = null!;
    private ColumnHeader typeColumn = null!;
    private ColumnHeader summaryColumn = null!;
    private Label messageLabel = null!;

    public ReceivableDetailView()
    {
        InitializeComponent();
        UiStyler.StyleSurface(this);
        UiStyler.ApplySecondaryText(messageLabel);

        // The order of these calls, not the enum order, sets the layout: NextAction and Priority
        // share row 0, and ActionReason and ImportNote share row 1.
        AddFact(Fact.NextAction, "Nächste Aktion");
        AddFact(Fact.Priority, "Priorität");
        AddFact(Fact.ActionReason, "Begründung");
        AddFact(Fact.ImportNote, "Review-Hinweis");
        AddFact(Fact.Customer, "Kunde");
        AddFact(Fact.CustomerEmail, "E-Mail");
        AddFact(Fact.InvoiceNumber, "Rechnung");
        AddFact(Fact.InvoiceDate, "Rechnungsdatum");
        AddFact(Fact.DueDate, "Fällig am");
        AddFact(Fact.DaysOverdue, "Tage überfällig");
        AddFact(Fact.OriginalAmount, "Rechnungsbetrag");
        AddFact(Fact.OpenAmount, "Offener Betrag");
        AddFact(Fact.InvoiceStatus, "Rechnungsstatus");
        AddFact(Fact.CaseStatus, "Vorgangsstatus");
        AddFact(Fact.PausedUntil, "Zahlungsversprechen bis");
        AddFact(Fact.CollectionAction, "Forderungsaktion");
        AddFact(Fact.FollowUp, "Aktive Wiedervorlage");
        AddFact(Fact.SourceStatus, "Status (Quelle)");
        // Must run after the last AddFact, so that the filler row ends up below all fact rows.
        FinishFacts();
    }

    /// <summary>Zeigt statt der Details einen Hinweis.</summary>
    public void ShowMessage(string message)
    {
        messageLabel.Text = message;
        contentSplit.Visible = false;
        messageLabel.Visible = true;
    }

    public void ShowDetail(ReceivableDetail detail)
    {
        ArgumentNullException.ThrowIfNull(detail);

        // Without a proposal, the three proposal facts show the dash placeholder.
        SetValue(Fact.NextAction, detail.Proposal is { } p ? DisplayTexts.For(p.ActionType) : "–");
        SetValue(Fact.Priority, detail.Proposal is { } q ? DisplayTexts.For(q.Priority) : "–");
        SetValue(Fact.ActionReason, detail.Proposal is { } r ? DisplayTexts.Reason(r) : "–");
        // The external id is appended in parentheses only when present, e.g. "Name (K-17)".
        SetValue(Fact.Customer, detail.ExternalCustomerId is null
            ? detail.CustomerName
            : $"{detail.CustomerName} ({detail.ExternalCustomerId})");
        SetValue(Fact.CustomerEmail, detail.CustomerEmail ?? "–");
        SetValue(Fact.InvoiceNumber, detail.ExternalInvoiceId is null
            ? detail.InvoiceNumber
            : $"{detail.InvoiceNumber} ({detail.ExternalInvoiceId})");
        SetValue(Fact.InvoiceDate, DisplayTexts.FormatDate(detail.InvoiceDate));
        SetValue(Fact.DueDate, DisplayTexts.FormatDate(detail.DueDate));
        // A positive count is shown as is. For zero or negative counts, "0 (heute fällig)" appears
        // only if the proposal reason is DueToday; otherwise a dash.
        SetValue(Fact.DaysOverdue,
            detail.DaysOverdue > 0
                ? detail.DaysOverdue.ToString(System.Globalization.CultureInfo.CurrentCulture)
                : detail.Proposal?.Reason == ActionReason.DueToday ? "0 (heute fällig)" : "–");
        SetValue(Fact.OriginalAmount, DisplayTexts.FormatMoney(detail.OriginalAmount));
        SetValue(Fact.OpenAmount, DisplayTexts.FormatMoney(detail.OpenAmount));
        SetValue(Fact.InvoiceStatus, DisplayTexts.For(detail.InvoiceStatus));
        SetValue(Fact.CaseStatus, DisplayTexts.For(detail.CaseStatus));
        SetValue(Fact.PausedUntil, DisplayTexts.FormatDate(detail.PausedUntil));
        SetValue(Fact.CollectionAction, DisplayTexts.ForCollectionBlock(detail.CollectionBlock));
        SetValue(Fact.FollowUp, FormatFollowUps(detail.OpenFollowUps));
        SetValue(Fact.SourceStatus, detail.SourceStatus ?? "–");
        SetValue(Fact.ImportNote, detail.MissingFromSourceSinceUtc is { } missingSince
            ? $"Fehlt seit {DisplayTexts.FormatLocal(missingSince)} im vollständigen OP-Bestand – bitte prüfen (kein Zahlungsnachweis)"
            : "–");

        // BeginUpdate/EndUpdate suppress redrawing while items are replaced. The finally block
        // makes sure drawing resumes even if formatting an entry throws.
        timelineListView.BeginUpdate();
        try
        {
            timelineListView.Items.Clear();
            foreach (var entry in detail.Timeline)
            {
                var item = new ListViewItem(DisplayTexts.FormatLocal(entry.OccurredAtUtc));
                item.SubItems.Add(DisplayTexts.For(entry.Type));
                item.SubItems.Add(entry.Summary);
                timelineListView.Items.Add(item);
            }

            // Width -2 sizes the last column to the remaining list width.
            summaryColumn.Width = -2;
        }
        finally
        {
            timelineListView.EndUpdate();
        }

        // Both controls are docked Fill on the same area, so only one of them may be visible.
        messageLabel.Visible = false;
        contentSplit.Visible = true;
    }

    /// <summary>
    /// Shows only the first follow-up in list order, not a sorted earliest one. With 3 items the
    /// result is "date – reason (+2 weitere)".
    /// </summary>
    private static string FormatFollowUps(IReadOnlyList<FollowUpItem> followUps)
    {
        if (followUps.Count == 0)
        {
            return "Keine offene Wiedervorlage";
        }

        var first = followUps[0];
        var text = $"{DisplayTexts.FormatDate(first.DueDate)} – {DisplayTexts.For(first.Reason)}";
        return followUps.Count == 1 ? text : $"{text} (+{followUps.Count - 1} weitere)";
    }

    /// <summary>
    /// Example: at _factCount 5, row = 5 / 2 = 2 and column = (5 % 2) * 2 = 2, so the caption goes
    /// to column 2 and the value to column 3. A row is added (AutoSize) only when the first fact of
    /// a new row arrives.
    /// </summary>
    private void AddFact(Fact fact, string caption)
    {
        var row = _factCount / FactColumns;
        var column = _factCount % FactColumns * FactColumns;
        _factCount++;

        if (row >= factsTable.RowCount)
        {
            factsTable.RowCount = row + 1;
            factsTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        var captionLabel = new Label
        {
            AutoSize = true,
            Margin = new Padding(3, 4, 16, 4),
            Text = caption
        };
        UiStyler.ApplySecondaryText(captionLabel);

        // UseMnemonic false keeps an '&' in customer or invoice texts visible instead of turning
        // it into an underline marker.
        var valueLabel = new Label
        {
            AutoSize = true,
            Margin = new Padding(3, 4, 3, 4),
            UseMnemonic = false,
            Text = "–"
        };

        factsTable.Controls.Add(captionLabel, column, row);
        factsTable.Controls.Add(valueLabel, column + 1, row);
        _values[fact] = valueLabel;
    }

    /// <summary>
    /// The extra percent-sized row takes up the leftover height, so fact rows stay packed at the
    /// top.
    /// </summary>
    private void FinishFacts()
    {
        factsTable.RowCount += 1;
        factsTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
    }

    private void SetValue(Fact fact, string value)
    {
        _values[fact].Text = value;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// The split starts hidden and the message label visible, so until ShowDetail runs the control
    /// shows only the message label.
    /// </summary>
    private void InitializeComponent()
    {
        contentSplit = new SplitContainer();
        factsGroupBox = new GroupBox();
        factsTable = new TableLayoutPanel();
        timelineGroupBox = new GroupBox();
        timelineListView = new ListView();
        timeColumn = new ColumnHeader();
        typeColumn = new ColumnHeader();
        summaryColumn = new ColumnHeader();
        messageLabel = new Label();
        ((System.ComponentModel.ISupportInitialize)contentSplit).BeginInit();
        contentSplit.Panel1.SuspendLayout();
        contentSplit.Panel2.SuspendLayout();
        contentSplit.SuspendLayout();
        factsGroupBox.SuspendLayout();
        timelineGroupBox.SuspendLayout();
        SuspendLayout();
        //
        // contentSplit
        //
        contentSplit.Dock = DockStyle.Fill;
        contentSplit.Location = new Point(0, 0);
        contentSplit.Name = "contentSplit";
        contentSplit.Size = new Size(1000, 300);
        contentSplit.Panel1.Controls.Add(factsGroupBox);
        contentSplit.Panel1.Padding = new Padding(8);
        contentSplit.Panel1MinSize = 200;
        contentSplit.Panel2.Controls.Add(timelineGroupBox);
        contentSplit.Panel2.Padding = new Padding(8);
        contentSplit.Panel2MinSize = 200;
        contentSplit.SplitterDistance = 470;
        contentSplit.TabIndex = 0;
        contentSplit.Visible = false;
        //
        // factsGroupBox
        //
        factsGroupBox.Controls.Add(factsTable);
        factsGroupBox.Dock = DockStyle.Fill;
        factsGroupBox.Location = new Point(8, 8);
        factsGroupBox.Name = "factsGroupBox";
        factsGroupBox.Padding = new Padding(8);
        factsGroupBox.Size = new Size(404, 284);
        factsGroupBox.TabIndex = 0;
        factsGroupBox.TabStop = false;
        factsGroupBox.Text = "Forderung";
        //
        // factsTable
        //
        factsTable.AutoScroll = true;
        factsTable.ColumnCount = 4;
        factsTable.ColumnStyles.Add(new ColumnStyle());
        factsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        factsTable.ColumnStyles.Add(new ColumnStyle());
        factsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        factsTable.Dock = DockStyle.Fill;
        factsTable.Location = new Point(8, 24);
        factsTable.Name = "factsTable";
        factsTable.RowCount = 0;
        factsTable.Size = new Size(388, 252);
        factsTable.TabIndex = 0;
        //
        // timelineGroupBox
        //
        timelineGroupBox.Controls.Add(timelineListView);
        timelineGroupBox.Dock = DockStyle.Fill;
        timelineGroupBox.Location = new Point(8, 8);
        timelineGroupBox.Name = "timelineGroupBox";
        timelineGroupBox.Padding = new Padding(8);
        timelineGroupBox.Size = new Size(560, 284);
        timelineGroupBox.TabIndex = 0;
        timelineGroupBox.TabStop = false;
        timelineGroupBox.Text = "Timeline";
        //
        // timelineListView
        //
        timelineListView.Columns.AddRange(new ColumnHeader[] { timeColumn, typeColumn, summaryColumn });
        timelineListView.Dock = DockStyle.Fill;
        timelineListView.FullRowSelect = true;
        timelineListView.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        timelineListView.Location = new Point(8, 24);
        timelineListView.MultiSelect = false;
        timelineListView.Name = "timelineListView";
        timelineListView.Size = new Size(544, 252);
        timelineListView.TabIndex = 0;
        timelineListView.UseCompatibleStateImageBehavior = false;
        timelineListView.View = View.Details;
        //
        // timeColumn
        //
        timeColumn.Text = "Zeitpunkt";
        timeColumn.Width = 130;
        //
        // typeColumn
        //
        typeColumn.Text = "Ereignis";
        typeColumn.Width = 190;
        //
        // summaryColumn
        //
        summaryColumn.Text = "Beschreibung";
        summaryColumn.Width = 400;
        //
        // messageLabel
        //
        messageLabel.Dock = DockStyle.Fill;
        messageLabel.Location = new Point(0, 0);
        messageLabel.Name = "messageLabel";
        messageLabel.Size = new Size(1000, 300);
        messageLabel.TabIndex = 1;
        messageLabel.TextAlign = ContentAlignment.MiddleCenter;
        //
        // ReceivableDetailView
        //
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(contentSplit);
        Controls.Add(messageLabel);
        Name = "ReceivableDetailView";
        Size = new Size(1000, 300);
        contentSplit.Panel1.ResumeLayout(false);
        contentSplit.Panel2.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)contentSplit).EndInit();
        contentSplit.ResumeLayout(false);
        factsGroupBox.ResumeLayout(false);
        timelineGroupBox.ResumeLayout(false);
        ResumeLayout(false);
    }
}
