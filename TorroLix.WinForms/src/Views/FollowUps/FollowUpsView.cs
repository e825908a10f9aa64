/*
 * A WinForms control that shows a filtered work list of follow-ups on receivable cases and lets
 * the user open the case, complete or reschedule a follow-up, or schedule another one for the same
 * case. ReloadAsync fetches the list on a thread-pool task, rebinds the grid and restores the
 * earlier selection. ExecuteAsync runs every changing action the same way: it blocks overlapping
 * actions with a flag, calls the service off the UI thread, turns known exceptions into messages
 * and then reloads. A lifetime token, cancelled when the handle is finally destroyed, bounds all
 * work, and a per-load token lets a newer reload cancel an older one.
 */
namespace TorroLix.WinForms.Views.FollowUps;

using TorroLix.Application.Common.Persistence;
using TorroLix.Application.Common;
using TorroLix.Application.Receivables;
using TorroLix.Domain.Receivables;
using TorroLix.WinForms.Common;
using TorroLix.WinForms.Theming;
using TorroLix.WinForms.Views.Receivables;
using Microsoft.Extensions.Logging;
using System.ComponentModel;

/// <summary>
/// Arbeitsliste der Wiedervorlagen an Forderungsvorgängen mit Filter; von hier aus lassen sich Vorgänge öffnen,
/// Wiedervorlagen erledigen oder verschieben und weitere Wiedervorlagen anlegen.
/// </summary>
internal sealed class FollowUpsView : UserControl, IActivatableView
{
    private readonly FollowUpWorkListService _workList;
    private readonly ReceivableCaseService _cases;
    private readonly ILogger<FollowUpsView> _logger;
    /// <summary>
    /// Cancelled only when the handle is destroyed without being recreated; load tokens are linked
    /// to it, and actions use it directly.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Token source of the load in progress, or null when none runs. Only the load still stored
    /// here may reset the loading state when it ends.
    /// </summary>
    private CancellationTokenSource? _load;
    /// <summary>
    /// Supplied from outside through SetOpenCaseHandler; while it is null, the open button stays
    /// disabled and opening a case does nothing.
    /// </summary>
    private Func<Guid, Task>? _openCase;
    /// <summary>
    /// Reference date reported by the last successful load rather than the local clock. Dialogs use
    /// it as their minimum date, and it stays at its default until a load completes.
    /// </summary>
    private DateOnly _today;
    /// <summary>
    /// Set by the first successful load; filter changes before then are ignored, so the first fetch
    /// comes from activation.
    /// </summary>
    private bool _isLoaded;
    private bool _isLoading;
    /// <summary>
    /// Prevents actions from overlapping; ExecuteAsync sets it and the open and new-follow-up
    /// handlers check it.
    /// </summary>
    private bool _isExecuting;
    /// <summary>
    /// True while the constructor fills the filter box, so setting SelectedIndex there does not
    /// start a reload.
    /// </summary>
    private bool _suppressFilterEvent;

    private IContainer? components;
    private ToolStrip viewToolStrip;
    private ToolStripButton refreshButton;
    private ToolStripSeparator toolStripSeparator;
    private ToolStripLabel filterLabel;
    private ToolStripComboBox filterComboBox;
    private ToolStripLabel countLabel;
    private ToolStripSeparator actionSeparator;
    private ToolStripButton openCaseButton;
    private ToolStripButton completeButton;
    private ToolStripButton rescheduleButton;
    private ToolStripButton newFollowUpButton;
    private DataGridView followUpsGrid;
    private DataGridViewTextBoxColumn dueDateColumn;
    private DataGridViewTextBoxColumn stateColumn;
    private DataGridViewTextBoxColumn reasonColumn;
    private DataGridViewTextBoxColumn customerColumn;
    private DataGridViewTextBoxColumn invoiceNumberColumn;
    private DataGridViewTextBoxColumn openAmountColumn;
    private DataGridViewTextBoxColumn currencyColumn;
    private DataGridViewTextBoxColumn caseStatusColumn;
    private DataGridViewTextBoxColumn completedColumn;
    private BindingSource followUpsBindingSource;
    private Panel emptyPanel;
    private Label emptyHintLabel;
    private Label emptyTitleLabel;

    public FollowUpsView(
        FollowUpWorkListService workList,
        ReceivableCaseService cases,
        ILogger<FollowUpsView> logger)
    {
        ArgumentNullException.ThrowIfNull(workList);
        ArgumentNullException.ThrowIfNull(cases);
        ArgumentNullException.ThrowIfNull(logger);

        this._workList = workList;
        this._cases = cases;
        this._logger = logger;
        this.InitializeComponent();
        // Until the first load sets it for the chosen filter, the empty-state title matches the
        // Open filter.
        this.emptyTitleLabel.Text = FollowUpEmptyState.Title(FollowUpWorkListFilter.Open);
        this.emptyHintLabel.Text = "Wiedervorlagen können an Forderungsvorgängen angelegt werden.";

        UiStyler.StyleActionBar(this.viewToolStrip);
        UiStyler.ApplyButton(this.refreshButton, ButtonRole.Secondary);
        UiStyler.ApplyButton(this.openCaseButton, ButtonRole.Primary);
        UiStyler.ApplyButton(this.completeButton, ButtonRole.Success);
        UiStyler.ApplyButton(this.rescheduleButton, ButtonRole.Secondary);
        UiStyler.ApplyButton(this.newFollowUpButton, ButtonRole.Secondary);
        UiStyler.StyleGrid(this.followUpsGrid);
        UiStyler.StyleSurface(this.emptyPanel);
        UiStyler.ApplyHeading(this.emptyTitleLabel);
        UiStyler.ApplySecondaryText(this.emptyHintLabel);

        // An empty typed list gives the binding source and grid a FollowUpRow source before any
        // data arrives.
        this.followUpsBindingSource.DataSource = new SortableBindingList<FollowUpRow>([]);
        this._suppressFilterEvent = true;
        // Adds one choice per enum value in declaration order, so index 0 selects the first
        // declared filter.
        foreach (FollowUpWorkListFilter filter in Enum.GetValues<FollowUpWorkListFilter>())
        {
            this.filterComboBox.Items.Add(new FilterChoice(filter));
        }
        this.filterComboBox.SelectedIndex = 0;
        this._suppressFilterEvent = false;
    }

    /// <summary>
    /// Buttons are refreshed at once because the open button depends on whether a handler is
    /// present.
    /// </summary>
    public void SetOpenCaseHandler(Func<Guid, Task> openCase)
    {
        ArgumentNullException.ThrowIfNull(openCase);
        this._openCase = openCase;
        this.UpdateActionButtons();
    }

    /// <summary>
    /// Falls back to Open when the combo box has no FilterChoice selected.
    /// </summary>
    private FollowUpWorkListFilter SelectedFilter =>
        this.filterComboBox.SelectedItem is FilterChoice choice
            ? choice.Filter
            : FollowUpWorkListFilter.Open;

    private FollowUpRow? CurrentRow => this.followUpsBindingSource.Current as FollowUpRow;

    private DateOnly Today => this._today;

    /// <summary>
    /// Reloads with the current filter and keeps the current selection; the load runs under the
    /// view's own lifetime token.
    /// </summary>
    public async Task ActivateAsync(CancellationToken cancellationToken)
    {
        await this.ReloadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// RecreatingHandle is true while WinForms rebuilds the handle, so only a final teardown
    /// cancels the lifetime and any running load.
    /// </summary>
    protected override void OnHandleDestroyed(EventArgs e)
    {
        if (!this.RecreatingHandle)
        {
            this._lifetime.Cancel();
            this._load?.Cancel();
        }

        base.OnHandleDestroyed(e);
    }

    private async Task ReloadAsync(Guid? selectFollowUpId = null)
    {
        // Cancelling the previous load makes it drop its result and skip resetting the loading
        // state.
        this._load?.Cancel();
        using CancellationTokenSource current = CancellationTokenSource.CreateLinkedTokenSource(this._lifetime.Token);
        this._load = current;
        CancellationToken cancellationToken = current.Token;
        // Filter and selection are captured before awaiting, and an explicit id takes precedence
        // over the current row.
        FollowUpWorkListFilter filter = this.SelectedFilter;
        Guid? selectedId = selectFollowUpId ?? this.CurrentRow?.FollowUpId;
        this.SetLoading(true);
        try
        {
            // The fetch runs on the thread pool, and ConfigureAwait(true) resumes on the UI thread
            // for the control updates that follow.
            FollowUpWorkListResult result = await Task.Run(
                () => this._workList.GetWorkListAsync(filter, cancellationToken), cancellationToken).ConfigureAwait(true);
            // A newer reload or teardown arrived during the fetch, so the grid is left to that
            // other path.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            this._today = result.Today;
            List<FollowUpRow> rows = result.Items.Select(FollowUpRow.From).ToList();
            // Mono's grid moves to the old row while it rebinds and fails when that row is beyond the new list.
            this.followUpsBindingSource.Position = 0;
            this.followUpsBindingSource.DataSource = new SortableBindingList<FollowUpRow>(rows);
            this.countLabel.Text =
                $"Überfällig: {result.OverdueCount} · Heute: {result.TodayCount} · Kommend: {result.UpcomingCount} "
                + $"· Stand {DisplayTexts.FormatDate(result.Today)}";
            this._isLoaded = true;
            this.ShowEmptyState(rows.Count == 0, filter);
            if (rows.Count > 0)
            {
                // FindIndex gives -1 when the earlier id is gone or null, and Math.Max turns that
                // into the first row; for example, a missing id in a five-row list selects row 0.
                int index = rows.FindIndex(row => row.FollowUpId == selectedId);
                this.followUpsBindingSource.Position = Math.Max(index, 0);
            }
        }
        catch (Exception exception) when (cancellationToken.IsCancellationRequested)
        {
            // Failures after cancellation are expected and are only logged at debug level, with no
            // message box.
            this._logger.LogDebug(exception, "Laden der Wiedervorlagen abgebrochen.");
        }
        catch (Exception exception)
        {
            this._logger.LogError(exception, "Die Wiedervorlagen konnten nicht geladen werden.");
            UserMessages.ShowError(this, "Die Wiedervorlagen konnten nicht geladen werden. Bitte versuchen Sie es erneut.");
        }
        finally
        {
            // A superseded load leaves the flags to its successor, so the buttons stay disabled
            // until the newest load finishes.
            if (ReferenceEquals(this._load, current))
            {
                this._load = null;
                this.SetLoading(false);
            }
        }
    }

    /// <summary>
    /// Shows either the grid or the empty panel, never both; the title text depends on the filter.
    /// </summary>
    private void ShowEmptyState(bool isEmpty, FollowUpWorkListFilter filter)
    {
        this.emptyTitleLabel.Text = FollowUpEmptyState.Title(filter);
        this.emptyPanel.Visible = isEmpty;
        this.followUpsGrid.Visible = !isEmpty;
    }

    /// <summary>
    /// Returns at once, without reloading, if an action is already running. Otherwise it runs the
    /// action with the lifetime token, reports failures, reloads with the given follow-up selected
    /// and, only on success, prefixes successStatus to the status text.
    /// </summary>
    private async Task ExecuteAsync(Guid? selectFollowUpId, string successStatus, Func<CancellationToken, Task> action)
    {
        if (this._isExecuting)
        {
            return;
        }

        this._isExecuting = true;
        this.UpdateActionButtons();
        this.UseWaitCursor = true;
        CancellationToken cancellationToken = this._lifetime.Token;
        bool succeeded = false;
        try
        {
            await Task.Run(() => action(cancellationToken), cancellationToken).ConfigureAwait(true);
            succeeded = true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // On teardown it returns without reloading, because the control is going away.
            return;
        }
        catch (Exception exception) when (
            exception is FollowUpChangedException or ReceivableCaseChangedException)
        {
            // These change exceptions carry messages meant for the user and are shown unchanged.
            UserMessages.ShowError(this, exception.Message);
        }
        catch (Exception exception) when (
            exception is TorroLix.Domain.Common.DomainRuleViolationException or EntityNotFoundException)
        {
            UserMessages.ShowError(this, "Die Aktion wurde nicht ausgeführt: " + exception.Message);
        }
        catch (Exception exception)
        {
            // Unexpected failures are logged; a PersistenceConflictException gets a message that
            // also asks the user to reload.
            this._logger.LogError(exception, "Aktion in der Wiedervorlagen-Arbeitsliste fehlgeschlagen.");
            UserMessages.ShowError(
                this,
                exception is PersistenceConflictException
                    ? "Die Aktion konnte nicht gespeichert werden; es wurden keine Daten geändert. Bitte neu laden und erneut versuchen."
                    : "Die Aktion konnte wegen eines unerwarteten Fehlers nicht gespeichert werden; es wurden keine Daten geändert.");
        }
        finally
        {
            // The flag is cleared before the reload so that the reload's button update sees the
            // view as idle.
            this._isExecuting = false;
            this.UseWaitCursor = false;
        }

        // The reload follows every path except teardown, so the list reflects stored data after
        // both success and failure.
        await this.ReloadAsync(selectFollowUpId).ConfigureAwait(true);
        if (succeeded)
        {
            // The prefix is added after the reload because the reload overwrites the label, for
            // example "Wiedervorlage erledigt · Überfällig: 2 · …".
            this.countLabel.Text = successStatus + " · " + this.countLabel.Text;
        }
    }

    private void SetLoading(bool isLoading)
    {
        this._isLoading = isLoading;
        this.refreshButton.Enabled = !isLoading;
        // The wait cursor stays on while an action runs, even after loading ends.
        this.UseWaitCursor = isLoading || this._isExecuting;
        if (isLoading)
        {
            this.countLabel.Text = "Wird geladen …";
        }

        this.UpdateActionButtons();
    }

    private void UpdateActionButtons()
    {
        // A hidden grid means the empty state is shown, so no row counts as selected.
        FollowUpRow? row = this.followUpsGrid.Visible ? this.CurrentRow : null;
        bool idle = !this._isExecuting && !this._isLoading;
        this.openCaseButton.Enabled = idle && row is not null && this._openCase is not null;
        // Complete and reschedule need an item that allows change; a new follow-up only needs a
        // case that is not closed.
        this.completeButton.Enabled = idle && row?.Item?.CanChange == true;
        this.rescheduleButton.Enabled = idle && row?.Item?.CanChange == true;
        this.newFollowUpButton.Enabled = idle && row is not null
            && row.Item.CaseStatus != ReceivableStatus.Closed;
    }

    private async void OnRefreshButtonClick(object? sender, EventArgs e)
    {
        await this.ReloadAsync().ConfigureAwait(true);
    }

    private async void OnFilterChanged(object? sender, EventArgs e)
    {
        // Ignores events raised while the constructor fills the box and any before the first load.
        if (this._suppressFilterEvent || !this._isLoaded)
        {
            return;
        }

        await this.ReloadAsync().ConfigureAwait(true);
    }

    private void OnCurrentFollowUpChanged(object? sender, EventArgs e)
    {
        this.UpdateActionButtons();
    }

    private void OnGridCellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // Only data rows of the state column with a FollowUpDueState value are formatted; header
        // cells have a negative row index.
        if (e.ColumnIndex != this.stateColumn.Index
            || e.Value is not FollowUpDueState state
            || e.RowIndex < 0)
        {
            return;
        }

        FollowUpRow? row = this.followUpsGrid.Rows[e.RowIndex].DataBoundItem as FollowUpRow;
        // The text combines due state and follow-up status, with Open as the fallback when the row
        // is not a FollowUpRow.
        FollowUpStatus status = row?.Status ?? FollowUpStatus.Open;
        e.Value = DisplayTexts.FollowUpState(state, status);
        e.FormattingApplied = true;
        // The cell colour depends only on the due state.
        UiStyler.ApplyCellStatus(e.CellStyle, StatusRoles.For(state));
    }

    private async void OnGridCellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex >= 0)
        {
            await this.OpenCurrentCaseAsync().ConfigureAwait(true);
        }
    }

    private async void OnOpenCaseButtonClick(object? sender, EventArgs e)
    {
        await this.OpenCurrentCaseAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Opens by case id, not follow-up id. Errors are logged and shown rather than rethrown because
    /// every caller is an async void handler.
    /// </summary>
    private async Task OpenCurrentCaseAsync()
    {
        FollowUpRow? row = this.CurrentRow;
        if (row is null || this._openCase is null || this._isExecuting)
        {
            return;
        }

        try
        {
            await this._openCase(row.ReceivableCaseId).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            this._logger.LogError(exception, "Der Vorgang {ReceivableCaseId} konnte nicht geöffnet werden.", row.ReceivableCaseId);
            UserMessages.ShowError(this, "Der Vorgang konnte nicht geöffnet werden.");
        }
    }

    private async void OnCompleteButtonClick(object? sender, EventArgs e)
    {
        // Acts only on an item that allows change, and asks for confirmation before passing its
        // Reference to the service.
        if (this.CurrentRow?.Item is not { CanChange: true } item)
        {
            return;
        }

        if (!UserMessages.Confirm(
                this,
                $"Wiedervorlage „{DisplayTexts.For(item.Reason)}“ ({item.CustomerName} – {item.InvoiceNumber}, "
                + $"fällig am {DisplayTexts.FormatDate(item.DueDate)}) als erledigt markieren?"))
        {
            return;
        }

        await this.ExecuteAsync(
            item.FollowUpId,
            "Wiedervorlage erledigt",
            token => this._cases.CompleteFollowUpAsync(item.Reference, token)).ConfigureAwait(true);
    }

    private async void OnRescheduleButtonClick(object? sender, EventArgs e)
    {
        if (this.CurrentRow?.Item is not { CanChange: true } item)
        {
            return;
        }

        // Overdue items default to today and others to the day after their due date; with today
        // the 10th, a due date of the 8th gives the 10th and the 15th gives the 16th.
        DateOnly earliest = item.DueDate < this._today ? this._today : item.DueDate.AddDays(1);
        DateOnly? newDate = CaseActionDialog.Ask(
            this,
            new CaseActionDialogOptions(
                "Wiedervorlage verschieben",
                $"{item.CustomerName} – {item.InvoiceNumber}: Wiedervorlage „{DisplayTexts.For(item.Reason)}“, "
                + $"bisher fällig am {DisplayTexts.FormatDate(item.DueDate)}. Es bleibt dieselbe Wiedervorlage; "
                + "das neue Datum muss heute oder später liegen.")
            {
                DateCaption = "Neues Datum *",
                MinDate = this._today,
                DefaultDate = earliest,
                OkText = "Verschieben"
            })?.Date;
        // Null means the dialog was cancelled.
        if (newDate is null)
        {
            return;
        }

        await this.ExecuteAsync(
            item.FollowUpId,
            "Wiedervorlage verschoben",
            token => this._cases.RescheduleFollowUpAsync(item.Reference, newDate.Value, token)).ConfigureAwait(true);
    }

    /// <summary>
    /// Loads the case again, rejects a missing or closed case, asks for a date and reason, then
    /// schedules against the freshly loaded version and reselects the current follow-up after the
    /// reload.
    /// </summary>
    private async void OnNewFollowUpButtonClick(object? sender, EventArgs e)
    {
        FollowUpRow? row = this.CurrentRow;
        if (row is null || this._isExecuting)
        {
            return;
        }

        ReceivableDetail? detail;
        try
        {
            // Den Forderungsvorgang für Versionswächter und Standardzweck frisch laden, statt auf eine
            // veraltete Auflistung zu schließen.
            detail = await Task.Run(
                () => this._cases.GetDetailAsync(row.ReceivableCaseId, this._lifetime.Token),
                this._lifetime.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (this._lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            this._logger.LogError(exception, "Vorgang {ReceivableCaseId} konnte für eine neue Wiedervorlage nicht geladen werden.", row.ReceivableCaseId);
            UserMessages.ShowError(this, "Der Vorgang konnte nicht geladen werden. Bitte versuchen Sie es erneut.");
            return;
        }

        // A null detail is treated as a case that was not found.
        if (detail is null || detail.CaseStatus == ReceivableStatus.Closed)
        {
            UserMessages.ShowError(
                this,
                detail is null
                    ? "Der Forderungsvorgang wurde nicht gefunden. Die Ansicht wird neu geladen."
                    : "Der Vorgang ist abgeschlossen; es werden keine Wiedervorlagen mehr angelegt.");
            // The reload removes stale rows after the case was found to be missing or closed.
            await this.ReloadAsync().ConfigureAwait(true);
            return;
        }

        CaseActionInput? input = CaseActionDialog.Ask(
            this,
            new CaseActionDialogOptions(
                "Weitere Wiedervorlage anlegen",
                detail.CustomerName + " – " + detail.InvoiceNumber
                + ": Je Vorgang und Zweck ist höchstens eine Wiedervorlage offen.")
            {
                DateCaption = "Fällig am *",
                MinDate = this.Today,
                DefaultDate = this.Today.AddDays(7),
                AskFollowUpReason = true,
                DefaultFollowUpReason = detail.CaseStatus == ReceivableStatus.Active
                    ? FollowUpReason.General
                    : FollowUpReason.General,
                OkText = "Wiedervorlage anlegen"
            });
        // Both a date and a reason are required; a cancelled dialog yields null input and ends
        // here.
        if (input?.Date is not DateOnly dueDate || input.FollowUpReason is not FollowUpReason reason)
        {
            return;
        }

        await this.ExecuteAsync(
            row.FollowUpId,
            "Wiedervorlage angelegt",
            token => this._cases.ScheduleFollowUpAsync(detail.ReceivableCaseId, detail.Version, reason, dueDate, token))
            .ConfigureAwait(true);
    }

    /// <summary>
    /// Disposes the designer container, which owns the binding source.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && this.components is not null)
        {
            this.components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Designer-style setup. AutoGenerateColumns is off, so each DataPropertyName must match a
    /// FollowUpRow property. The tool strip is added last and therefore docks first at the top, and
    /// the grid and empty panel fill the remaining space.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new Container();
        DataGridViewCellStyle dueDateCellStyle = new();
        DataGridViewCellStyle openAmountCellStyle = new();
        DataGridViewCellStyle completedCellStyle = new();
        this.viewToolStrip = new ToolStrip();
        this.refreshButton = new ToolStripButton();
        this.toolStripSeparator = new ToolStripSeparator();
        this.filterLabel = new ToolStripLabel();
        this.filterComboBox = new ToolStripComboBox();
        this.countLabel = new ToolStripLabel();
        this.actionSeparator = new ToolStripSeparator();
        this.openCaseButton = new ToolStripButton();
        this.completeButton = new ToolStripButton();
        this.rescheduleButton = new ToolStripButton();
        this.newFollowUpButton = new ToolStripButton();
        this.followUpsGrid = new DataGridView();
        this.dueDateColumn = new DataGridViewTextBoxColumn();
        this.stateColumn = new DataGridViewTextBoxColumn();
        this.reasonColumn = new DataGridViewTextBoxColumn();
        this.customerColumn = new DataGridViewTextBoxColumn();
        this.invoiceNumberColumn = new DataGridViewTextBoxColumn();
        this.openAmountColumn = new DataGridViewTextBoxColumn();
        this.currencyColumn = new DataGridViewTextBoxColumn();
        this.caseStatusColumn = new DataGridViewTextBoxColumn();
        this.completedColumn = new DataGridViewTextBoxColumn();
        this.followUpsBindingSource = new BindingSource(this.components);
        this.emptyPanel = new Panel();
        this.emptyHintLabel = new Label();
        this.emptyTitleLabel = new Label();
        this.viewToolStrip.SuspendLayout();
        ((ISupportInitialize)this.followUpsGrid).BeginInit();
        ((ISupportInitialize)this.followUpsBindingSource).BeginInit();
        this.emptyPanel.SuspendLayout();
        this.SuspendLayout();

        this.viewToolStrip.GripStyle = ToolStripGripStyle.Hidden;
        this.viewToolStrip.Items.AddRange(new ToolStripItem[]
        {
            this.refreshButton,
            this.toolStripSeparator,
            this.filterLabel,
            this.filterComboBox,
            this.countLabel,
            this.actionSeparator,
            this.openCaseButton,
            this.completeButton,
            this.rescheduleButton,
            this.newFollowUpButton
        });
        this.viewToolStrip.Location = new Point(0, 0);
        this.viewToolStrip.Name = "viewToolStrip";
        this.viewToolStrip.Padding = new Padding(8, 2, 8, 2);
        this.viewToolStrip.Size = new Size(1000, 27);
        this.viewToolStrip.TabIndex = 0;

        this.refreshButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        this.refreshButton.Name = "refreshButton";
        this.refreshButton.Text = "&Aktualisieren";
        this.refreshButton.Click += this.OnRefreshButtonClick;

        this.toolStripSeparator.Name = "toolStripSeparator";

        this.filterLabel.Name = "filterLabel";
        this.filterLabel.Text = "Filter:";

        this.filterComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        this.filterComboBox.Name = "filterComboBox";
        this.filterComboBox.Size = new Size(150, 23);
        this.filterComboBox.SelectedIndexChanged += this.OnFilterChanged;

        this.countLabel.Name = "countLabel";
        this.countLabel.Margin = new Padding(8, 1, 0, 2);

        this.actionSeparator.Name = "actionSeparator";

        this.openCaseButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        this.openCaseButton.Enabled = false;
        this.openCaseButton.Name = "openCaseButton";
        this.openCaseButton.Text = "Vorgang ö&ffnen";
        this.openCaseButton.Click += this.OnOpenCaseButtonClick;

        this.completeButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        this.completeButton.Enabled = false;
        this.completeButton.Name = "completeButton";
        this.completeButton.Text = "&Erledigen …";
        this.completeButton.Click += this.OnCompleteButtonClick;

        this.rescheduleButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        this.rescheduleButton.Enabled = false;
        this.rescheduleButton.Name = "rescheduleButton";
        this.rescheduleButton.Text = "&Verschieben …";
        this.rescheduleButton.Click += this.OnRescheduleButtonClick;

        this.newFollowUpButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        this.newFollowUpButton.Enabled = false;
        this.newFollowUpButton.Name = "newFollowUpButton";
        this.newFollowUpButton.Text = "&Weitere Wiedervorlage zum Vorgang …";
        this.newFollowUpButton.Click += this.OnNewFollowUpButtonClick;

        this.followUpsGrid.AllowUserToAddRows = false;
        this.followUpsGrid.AllowUserToDeleteRows = false;
        this.followUpsGrid.AllowUserToResizeRows = false;
        this.followUpsGrid.AutoGenerateColumns = false;
        this.followUpsGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        this.followUpsGrid.BackgroundColor = SystemColors.Window;
        this.followUpsGrid.BorderStyle = BorderStyle.None;
        this.followUpsGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        this.followUpsGrid.Columns.AddRange(new DataGridViewColumn[]
        {
            this.dueDateColumn,
            this.stateColumn,
            this.reasonColumn,
            this.customerColumn,
            this.invoiceNumberColumn,
            this.openAmountColumn,
            this.currencyColumn,
            this.caseStatusColumn,
            this.completedColumn
        });
        this.followUpsGrid.DataSource = this.followUpsBindingSource;
        this.followUpsGrid.Dock = DockStyle.Fill;
        this.followUpsGrid.Location = new Point(0, 27);
        this.followUpsGrid.MultiSelect = false;
        this.followUpsGrid.Name = "followUpsGrid";
        this.followUpsGrid.ReadOnly = true;
        this.followUpsGrid.RowHeadersVisible = false;
        this.followUpsGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        this.followUpsGrid.Size = new Size(1000, 573);
        this.followUpsGrid.TabIndex = 1;
        this.followUpsGrid.CellDoubleClick += this.OnGridCellDoubleClick;
        this.followUpsGrid.CellFormatting += this.OnGridCellFormatting;

        this.dueDateColumn.DataPropertyName = "DueDate";
        dueDateCellStyle.Format = "d";
        this.dueDateColumn.DefaultCellStyle = dueDateCellStyle;
        this.dueDateColumn.FillWeight = 75f;
        this.dueDateColumn.HeaderText = "Fällig am";
        this.dueDateColumn.Name = "dueDateColumn";
        this.dueDateColumn.ReadOnly = true;

        this.stateColumn.DataPropertyName = "State";
        this.stateColumn.FillWeight = 70f;
        this.stateColumn.HeaderText = "Status";
        this.stateColumn.Name = "stateColumn";
        this.stateColumn.ReadOnly = true;

        this.reasonColumn.DataPropertyName = "Reason";
        this.reasonColumn.FillWeight = 140f;
        this.reasonColumn.HeaderText = "Zweck";
        this.reasonColumn.Name = "reasonColumn";
        this.reasonColumn.ReadOnly = true;

        this.customerColumn.DataPropertyName = "CustomerName";
        this.customerColumn.FillWeight = 170f;
        this.customerColumn.HeaderText = "Kunde";
        this.customerColumn.Name = "customerColumn";
        this.customerColumn.ReadOnly = true;

        this.invoiceNumberColumn.DataPropertyName = "InvoiceNumber";
        this.invoiceNumberColumn.FillWeight = 100f;
        this.invoiceNumberColumn.HeaderText = "Rechnungsnummer";
        this.invoiceNumberColumn.Name = "invoiceNumberColumn";
        this.invoiceNumberColumn.ReadOnly = true;

        this.openAmountColumn.DataPropertyName = "OpenAmount";
        openAmountCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        openAmountCellStyle.Format = "N2";
        this.openAmountColumn.DefaultCellStyle = openAmountCellStyle;
        this.openAmountColumn.FillWeight = 90f;
        this.openAmountColumn.HeaderText = "Offener Betrag";
        this.openAmountColumn.Name = "openAmountColumn";
        this.openAmountColumn.ReadOnly = true;

        this.currencyColumn.DataPropertyName = "Currency";
        this.currencyColumn.FillWeight = 50f;
        this.currencyColumn.HeaderText = "Währung";
        this.currencyColumn.Name = "currencyColumn";
        this.currencyColumn.ReadOnly = true;

        this.caseStatusColumn.DataPropertyName = "CaseStatus";
        this.caseStatusColumn.FillWeight = 120f;
        this.caseStatusColumn.HeaderText = "Vorgangsstatus";
        this.caseStatusColumn.Name = "caseStatusColumn";
        this.caseStatusColumn.ReadOnly = true;

        this.completedColumn.DataPropertyName = "CompletedDate";
        completedCellStyle.Format = "d";
        completedCellStyle.NullValue = "–";
        this.completedColumn.DefaultCellStyle = completedCellStyle;
        this.completedColumn.FillWeight = 80f;
        this.completedColumn.HeaderText = "Erledigt am";
        this.completedColumn.Name = "completedColumn";
        this.completedColumn.ReadOnly = true;

        this.followUpsBindingSource.CurrentChanged += this.OnCurrentFollowUpChanged;

        this.emptyPanel.Controls.Add(this.emptyHintLabel);
        this.emptyPanel.Controls.Add(this.emptyTitleLabel);
        this.emptyPanel.Dock = DockStyle.Fill;
        this.emptyPanel.Location = new Point(0, 27);
        this.emptyPanel.Name = "emptyPanel";
        this.emptyPanel.Padding = new Padding(24, 24, 24, 0);
        this.emptyPanel.Size = new Size(1000, 573);
        this.emptyPanel.TabIndex = 2;
        this.emptyPanel.Visible = false;

        this.emptyHintLabel.AutoSize = true;
        this.emptyHintLabel.Dock = DockStyle.Top;
        this.emptyHintLabel.Location = new Point(24, 46);
        this.emptyHintLabel.Name = "emptyHintLabel";
        this.emptyHintLabel.Padding = new Padding(0, 6, 0, 0);
        this.emptyHintLabel.Text = "Wiedervorlagen können an Forderungsvorgängen angelegt werden.";

        this.emptyTitleLabel.AutoSize = true;
        this.emptyTitleLabel.Dock = DockStyle.Top;
        this.emptyTitleLabel.Location = new Point(24, 24);
        this.emptyTitleLabel.Name = "emptyTitleLabel";
        this.emptyTitleLabel.Text = "Keine offenen Wiedervorlagen.";

        this.AutoScaleDimensions = new SizeF(7f, 15f);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.Controls.Add(this.followUpsGrid);
        this.Controls.Add(this.emptyPanel);
        this.Controls.Add(this.viewToolStrip);
        this.Name = "FollowUpsView";
        this.Size = new Size(1000, 600);
        this.viewToolStrip.ResumeLayout(false);
        this.viewToolStrip.PerformLayout();
        ((ISupportInitialize)this.followUpsGrid).EndInit();
        ((ISupportInitialize)this.followUpsBindingSource).EndInit();
        this.emptyPanel.ResumeLayout(false);
        this.emptyPanel.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    /// <summary>
    /// The ToolStripComboBox shows each item's ToString, so this wrapper supplies the display text
    /// for its filter value.
    /// </summary>
    private sealed record FilterChoice(FollowUpWorkListFilter Filter)
    {
        public override string ToString() => DisplayTexts.For(this.Filter);
    }
}
