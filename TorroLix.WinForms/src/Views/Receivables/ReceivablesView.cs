/*
 * Shows the receivables work queue in a grid, with the selected case's detail underneath and a
 * toolbar of manual case actions. Activation, the refresh button and a filter change all go
 * through ReloadAsync. It fetches the queue on a worker thread, rebinds the grid, restores the
 * selected case and then loads that case's detail through LoadDetailAsync. Selecting another row
 * also loads detail. Each action handler asks for input in a dialog and runs the service call
 * through ExecuteAsync, which allows one action at a time and then reloads with the same case
 * selected. The loaded detail in _detail decides which buttons are enabled. Every load token is
 * linked to _lifetime, so a newer load supersedes an older one and destroying the control stops
 * all of them.
 */
using Microsoft.Extensions.Logging;
using TorroLix.Domain.Common;
using TorroLix.Domain.Invoices;
using TorroLix.Domain.Receivables;
using TorroLix.Domain.Receivables.Workflow;
using TorroLix.Application.Common;
using TorroLix.Application.Common.Persistence;
using TorroLix.Application.Communications;
using TorroLix.Application.Receivables;
using TorroLix.WinForms.Common;
using TorroLix.WinForms.Theming;

namespace TorroLix.WinForms.Views.Receivables;

/// <summary>
/// Implements IActivatableView, so ActivateAsync runs each time the host shows this view; the first
/// queue load happens there, not in the constructor.
/// </summary>
internal sealed class ReceivablesView : UserControl, IActivatableView
{
    private readonly ReceivableWorkQueueService _workQueue;
    private readonly ReceivableCaseService _cases;
    private readonly OutboundMailService _outbound;
    private readonly ILogger<ReceivablesView> _logger;
    /// <summary>
    /// Cancelled only when the handle is finally destroyed. It is the parent of every load token
    /// and the token given to manual actions. A cancelled source cannot be reset, so the view does
    /// no further work after that.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>
    /// Source of the queue load in progress. A new load cancels it and replaces it, and only the
    /// load still stored here clears it again in its finally block.
    /// </summary>
    private CancellationTokenSource? _queueLoad;
    /// <summary>
    /// Same superseding rule as _queueLoad, applied to loading the detail of the selected case.
    /// </summary>
    private CancellationTokenSource? _detailLoad;
    /// <summary>
    /// Detail of the current row. It is null while detail loads, after a load error or when nothing
    /// is selected, and every enabled action button depends on it being set.
    /// </summary>
    private ReceivableDetail? _detail;
    /// <summary>
    /// The date reported by the last queue result; it stays default until the first successful
    /// load.
    /// </summary>
    private DateOnly _today;
    /// <summary>
    /// A case to select on the next activation. It is used once and then cleared.
    /// </summary>
    private Guid? _requestedCaseId;
    /// <summary>
    /// Becomes true after the first successful queue load. Until then, filter changes and the
    /// empty-selection message are ignored.
    /// </summary>
    private bool _isLoaded;
    private bool _isLoadingQueue;
    private bool _isExecuting;
    /// <summary>
    /// Set while code changes the filter selection itself, so OnFilterChanged does not start a
    /// reload.
    /// </summary>
    private bool _suppressFilterEvent;

    private System.ComponentModel.IContainer? components = null;
    private ToolStrip viewToolStrip = null!;
    private ToolStripButton refreshButton = null!;
    private ToolStripSeparator toolStripSeparator = null!;
    private ToolStripLabel filterLabel = null!;
    private ToolStripComboBox filterComboBox = null!;
    private ToolStripLabel countLabel = null!;
    private ToolStripSeparator actionSeparator = null!;
    private ToolStripButton disputeButton = null!;
    private ToolStripButton promiseButton = null!;
    private ToolStripButton followUpButton = null!;
    private ToolStripButton completeFollowUpButton = null!;
    private ToolStripButton resolveDisputeButton = null!;
    private ToolStripButton endPromiseButton = null!;
    private ToolStripButton paidButton = null!;
    private ToolStripButton mailButton = null!;
    private SplitContainer splitContainer = null!;
    private DataGridView receivablesGrid = null!;
    private DataGridViewTextBoxColumn priorityColumn = null!;
    private DataGridViewTextBoxColumn customerColumn = null!;
    private DataGridViewTextBoxColumn invoiceNumberColumn = null!;
    private DataGridViewTextBoxColumn openAmountColumn = null!;
    private DataGridViewTextBoxColumn currencyColumn = null!;
    private DataGridViewTextBoxColumn dueDateColumn = null!;
    private DataGridViewTextBoxColumn daysOverdueColumn = null!;
    private DataGridViewTextBoxColumn statusColumn = null!;
    private DataGridViewTextBoxColumn proposedActionColumn = null!;
    private DataGridViewTextBoxColumn reasonColumn = null!;
    private DataGridViewTextBoxColumn nextFollowUpColumn = null!;
    private DataGridViewTextBoxColumn reviewHintColumn = null!;
    private BindingSource receivablesBindingSource = null!;
    private ReceivableDetailView detailView = null!;

    public ReceivablesView(
        ReceivableWorkQueueService workQueue,
        ReceivableCaseService cases,
        OutboundMailService outbound,
        ILogger<ReceivablesView> logger)
    {
        ArgumentNullException.ThrowIfNull(workQueue);
        ArgumentNullException.ThrowIfNull(cases);
        ArgumentNullException.ThrowIfNull(outbound);
        ArgumentNullException.ThrowIfNull(logger);

        _workQueue = workQueue;
        _cases = cases;
        _outbound = outbound;
        _logger = logger;

        InitializeComponent();
        ApplyStyles();

        // An empty typed list gives the binding source a ReceivableRow list before the first load
        // arrives.
        receivablesBindingSource.DataSource = new SortableBindingList<ReceivableRow>(Array.Empty<ReceivableRow>());

        // Filling the combo box and setting its index raises SelectedIndexChanged. The flag keeps
        // that event from reloading.
        _suppressFilterEvent = true;
        // One choice per enum value in declaration order; the first declared value becomes the
        // initial filter.
        foreach (var filter in Enum.GetValues<WorkQueueFilter>())
        {
            filterComboBox.Items.Add(new FilterChoice(filter));
        }

        filterComboBox.SelectedIndex = 0;
        _suppressFilterEvent = false;

        detailView.ShowMessage("Arbeitsqueue wird geladen …");
    }

    private void ApplyStyles()
    {
        UiStyler.StyleActionBar(viewToolStrip);
        UiStyler.ApplyButton(refreshButton, ButtonRole.Secondary);
        UiStyler.ApplyButton(disputeButton, ButtonRole.Primary);
        UiStyler.ApplyButton(promiseButton, ButtonRole.Primary);
        UiStyler.ApplyButton(followUpButton, ButtonRole.Secondary);
        UiStyler.ApplyButton(completeFollowUpButton, ButtonRole.Success);
        UiStyler.ApplyButton(resolveDisputeButton, ButtonRole.Primary);
        UiStyler.ApplyButton(endPromiseButton, ButtonRole.Secondary);
        UiStyler.ApplyButton(paidButton, ButtonRole.Success);
        UiStyler.ApplyButton(mailButton, ButtonRole.Primary);
        UiStyler.StyleGrid(receivablesGrid);
    }

    /// <summary>
    /// Falls back to All when no item is selected or the item is not a FilterChoice.
    /// </summary>
    private WorkQueueFilter SelectedFilter =>
        filterComboBox.SelectedItem is FilterChoice choice ? choice.Filter : WorkQueueFilter.All;

    public async Task ActivateAsync(CancellationToken cancellationToken)
    {
        // The request is read and cleared before loading, so a later activation does not reuse it
        // even if this load fails.
        var requestedCaseId = _requestedCaseId;
        _requestedCaseId = null;
        await ReloadAsync(requestedCaseId).ConfigureAwait(true);

        // Runs only when a case was requested and the load succeeded. If the requested case is no
        // longer in the list, FindIndex gives -1 and ReloadAsync selects the first row instead, so
        // the current row differs from the request and the user is told.
        if (requestedCaseId is { } caseId
            && _isLoaded
            && (receivablesBindingSource.Current is not ReceivableRow row || row.ReceivableCaseId != caseId))
        {
            ShowNoSelection("Der gewünschte Forderungsvorgang ist nicht mehr verfügbar.");
            UserMessages.ShowInformation(
                this,
                "Der gewünschte Forderungsvorgang ist nicht mehr verfügbar. Die Übersicht wurde neu geladen.");
        }
    }

    /// <summary>
    /// Switches the filter to All without triggering a reload, so the requested case can appear in
    /// the list; the actual selection happens in the next ActivateAsync.
    /// </summary>
    public void SelectCaseOnNextActivation(Guid receivableCaseId)
    {
        _requestedCaseId = receivableCaseId;
        _suppressFilterEvent = true;
        try
        {
            for (var i = 0; i < filterComboBox.Items.Count; i++)
            {
                if (filterComboBox.Items[i] is FilterChoice { Filter: WorkQueueFilter.All })
                {
                    filterComboBox.SelectedIndex = i;
                    break;
                }
            }
        }
        finally
        {
            _suppressFilterEvent = false;
        }
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        // WinForms also destroys the handle when it recreates it. Cancelling _lifetime then would
        // permanently stop every later load of a control that is still in use.
        if (!RecreatingHandle)
        {
            _lifetime.Cancel();
            _queueLoad?.Cancel();
            _detailLoad?.Cancel();
        }
        base.OnHandleDestroyed(e);
    }

    // ------------------------------------------------------------------ Laden

    private async Task ReloadAsync(Guid? selectCaseId = null)
    {
        // Cancelling the previous load makes its late result be dropped. The linked source is also
        // cancelled when _lifetime is, and `using` disposes it when this method ends.
        _queueLoad?.Cancel();
        using var current = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _queueLoad = current;
        var cancellationToken = current.Token;

        // Filter and selection are captured before the first await. An explicit selectCaseId takes
        // priority over the current row.
        var filter = SelectedFilter;
        var selectedCaseId = selectCaseId ?? (receivablesBindingSource.Current as ReceivableRow)?.ReceivableCaseId;

        SetQueueLoading(true);
        try
        {
            // Task.Run keeps the service call off the UI thread. ConfigureAwait(true) returns to
            // the UI thread so the controls below can be changed.
            var result = await Task.Run(() => _workQueue.GetWorkQueueAsync(filter, cancellationToken), cancellationToken)
                .ConfigureAwait(true);
            // A newer load or teardown cancelled this one after the service returned. Returning
            // here keeps stale rows from replacing newer ones.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            _today = result.Today;
            var rows = result.Items.Select(item => ReceivableRow.From(item, result.Today)).ToList();
            // Mono's grid moves to the old row while it rebinds and fails when that row is beyond the new list.
            receivablesBindingSource.Position = 0;
            receivablesBindingSource.DataSource = new SortableBindingList<ReceivableRow>(rows);

            // For example, a filter matching 12 of 40 cases shows "12 von 40 Vorgängen" followed
            // by the queue's date.
            countLabel.Text = $"{rows.Count} von {result.TotalCount} Vorgängen · Stand {DisplayTexts.FormatDate(result.Today)}";
            _isLoaded = true;

            // A TotalCount of zero means no receivables exist at all. Otherwise only the current
            // filter matches nothing.
            if (rows.Count == 0)
            {
                ShowNoSelection(result.TotalCount == 0
                    ? "Es sind noch keine Forderungen vorhanden."
                    : "Für diesen Filter gibt es derzeit keine Vorgänge.");
                return;
            }

            // FindIndex gives -1 when the case is missing or no case was selected; Math.Max turns
            // that into the first row.
            var index = rows.FindIndex(r => r.ReceivableCaseId == selectedCaseId);
            receivablesBindingSource.Position = Math.Max(index, 0);
            // Setting Position to an unchanged index may not raise CurrentChanged, so the detail
            // is loaded explicitly. If the event did fire, this call cancels that earlier detail
            // load.
            if (receivablesBindingSource.Current is ReceivableRow selectedRow)
            {
                await LoadDetailAsync(selectedRow.ReceivableCaseId).ConfigureAwait(true);
            }
        }
        catch (Exception exception) when (cancellationToken.IsCancellationRequested)
        {
            _logger.LogDebug(exception, "Laden der Arbeitsqueue abgebrochen.");
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Die Arbeitsqueue konnte nicht geladen werden.");
            ShowNoSelection("Die Forderungen konnten nicht geladen werden.");
            UserMessages.ShowError(this, "Die Forderungen konnten nicht geladen werden. Bitte versuchen Sie es erneut.");
        }
        finally
        {
            // Only the load that is still registered ends the loading state. If refresh is clicked
            // twice, the first load's finally sees the second source and leaves the button
            // disabled for it.
            if (ReferenceEquals(_queueLoad, current))
            {
                _queueLoad = null;
                SetQueueLoading(false);
            }
        }
    }

    private async Task LoadDetailAsync(Guid receivableCaseId)
    {
        _detailLoad?.Cancel();
        using var current = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _detailLoad = current;
        var cancellationToken = current.Token;

        // Clearing _detail first disables the actions while loading, so no action can run against
        // the previous row's detail.
        _detail = null;
        UpdateActionButtons();
        try
        {
            var detail = await Task.Run(() => _cases.GetDetailAsync(receivableCaseId, cancellationToken), cancellationToken)
                .ConfigureAwait(true);
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // A null result means the case was not found; _detail stays null and the buttons stay
            // disabled.
            if (detail is null)
            {
                detailView.ShowMessage("Die Forderung wurde nicht gefunden. Bitte aktualisieren Sie die Übersicht.");
                return;
            }

            _detail = detail;
            detailView.ShowDetail(detail);
        }
        catch (Exception exception) when (cancellationToken.IsCancellationRequested)
        {
            _logger.LogDebug(exception, "Laden des Forderungsdetails abgebrochen.");
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Das Forderungsdetail für Vorgang {ReceivableCaseId} konnte nicht geladen werden.", receivableCaseId);
            detailView.ShowMessage("Das Forderungsdetail konnte nicht geladen werden.");
        }
        finally
        {
            if (ReferenceEquals(_detailLoad, current))
            {
                _detailLoad = null;
            }
            // Runs even for a superseded load. That is harmless, because it reads whatever _detail
            // currently holds.
            UpdateActionButtons();
        }
    }

    // -------------------------------------------------------- Manuelle Aktionen

    private async Task ExecuteAsync(ReceivableDetail detail, string successStatus, Func<CancellationToken, Task> action)
    {
        // A second action started while one is running is ignored. Callers do not learn of this,
        // and the method returns without reloading.
        if (_isExecuting)
        {
            return;
        }

        _isExecuting = true;
        UpdateActionButtons();
        UseWaitCursor = true;
        // Actions use only the lifetime token, so a queue reload or row change cannot cancel a
        // write that is already running.
        var cancellationToken = _lifetime.Token;
        try
        {
            await Task.Run(() => action(cancellationToken), cancellationToken).ConfigureAwait(true);
            // This success text stays only until the reload below sets the label to the loading
            // text and then to the count.
            countLabel.Text = successStatus;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (ReceivableCaseChangedException exception)
        {
            UserMessages.ShowError(this, exception.Message);
        }
        catch (Exception exception) when (exception is DomainRuleViolationException or EntityNotFoundException)
        {
            UserMessages.ShowError(this, "Die Aktion wurde nicht ausgeführt: " + exception.Message);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Manuelle Aktion für Vorgang {ReceivableCaseId} fehlgeschlagen.", detail.ReceivableCaseId);
            UserMessages.ShowError(this, exception is PersistenceConflictException
                ? "Die Aktion konnte nicht gespeichert werden; es wurden keine Daten geändert. Bitte neu laden und erneut versuchen."
                : "Die Aktion konnte wegen eines unerwarteten Fehlers nicht gespeichert werden; es wurden keine Daten geändert.");
        }
        finally
        {
            _isExecuting = false;
            UseWaitCursor = false;
        }

        // Reached after success and after every handled failure, except teardown. Reloading with
        // the same case shows its new state and a fresh Version for the next action.
        await ReloadAsync(detail.ReceivableCaseId).ConfigureAwait(true);
    }

    /// <summary>
    /// The wait cursor stays on while an action is running, even after the queue load finishes.
    /// </summary>
    private void SetQueueLoading(bool isLoading)
    {
        _isLoadingQueue = isLoading;
        refreshButton.Enabled = !isLoading;
        UseWaitCursor = isLoading || _isExecuting;
        if (isLoading)
        {
            countLabel.Text = "Wird geladen …";
        }
        UpdateActionButtons();
    }

    /// <summary>
    /// Every action needs a loaded case that is not Closed, and no running action or queue load.
    /// Dispute and promise are blocked while Disputed. Resolve needs Disputed, ending a promise
    /// needs PaymentPromised, and completing a follow-up needs at least one open one. Paid and mail
    /// need an open invoice. The `!` is reached only when actionsEnabled is true, so detail is not
    /// null there.
    /// </summary>
    private void UpdateActionButtons()
    {
        var detail = _detail;
        var actionsEnabled = detail is not null && detail.CaseStatus != ReceivableStatus.Closed && !_isExecuting && !_isLoadingQueue;
        disputeButton.Enabled = actionsEnabled && detail!.CaseStatus is not ReceivableStatus.Disputed;
        promiseButton.Enabled = actionsEnabled && detail!.CaseStatus is not ReceivableStatus.Disputed;
        followUpButton.Enabled = actionsEnabled;
        completeFollowUpButton.Enabled = actionsEnabled && detail!.OpenFollowUps.Count > 0;
        resolveDisputeButton.Enabled = actionsEnabled && detail!.CaseStatus is ReceivableStatus.Disputed;
        endPromiseButton.Enabled = actionsEnabled && detail!.CaseStatus is ReceivableStatus.PaymentPromised;
        paidButton.Enabled = actionsEnabled && detail!.InvoiceStatus is InvoiceStatus.Open;
        mailButton.Enabled = actionsEnabled && detail!.InvoiceStatus is InvoiceStatus.Open;
    }

    /// <summary>
    /// Cancelling the detail load keeps a late result from replacing this message.
    /// </summary>
    private void ShowNoSelection(string message)
    {
        _detailLoad?.Cancel();
        _detail = null;
        detailView.ShowMessage(message);
        UpdateActionButtons();
    }

    /// <summary>
    /// Before the first queue load this uses the machine date; afterwards the queue's date sets the
    /// earliest and default dates in the dialogs.
    /// </summary>
    private DateOnly Today => _today == default ? DateOnly.FromDateTime(DateTime.Today) : _today;

    // ------------------------------------------------------------------ Events

    private async void OnRefreshButtonClick(object? sender, EventArgs e) => await ReloadAsync();

    /// <summary>
    /// Filter changes before the first load are ignored, so they cannot start a reload alongside
    /// the first activation.
    /// </summary>
    private async void OnFilterChanged(object? sender, EventArgs e)
    {
        if (_suppressFilterEvent || !_isLoaded)
        {
            return;
        }

        await ReloadAsync();
    }

    /// <summary>
    /// Also fires while the list is rebound. A null Current with nothing loaded yet stays silent;
    /// otherwise the user is asked to select a row.
    /// </summary>
    private async void OnCurrentReceivableChanged(object? sender, EventArgs e)
    {
        if (receivablesBindingSource.Current is not ReceivableRow row)
        {
            if (_isLoaded)
            {
                ShowNoSelection("Bitte wählen Sie eine Forderung aus.");
            }
            return;
        }

        await LoadDetailAsync(row.ReceivableCaseId).ConfigureAwait(true);
    }

    /// <summary>
    /// Only the priority column is converted here, into its text and status colour; the other
    /// columns use the formats set on their columns.
    /// </summary>
    private void OnGridCellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        if (e.ColumnIndex == priorityColumn.Index && e.Value is WorkPriority priority)
        {
            e.Value = DisplayTexts.For(priority);
            e.FormattingApplied = true;
            UiStyler.ApplyCellStatus(e.CellStyle!, StatusRoles.For(priority));
        }
    }

    private async void OnDisputeButtonClick(object? sender, EventArgs e)
    {
        // _detail is captured once so that the later dialog and action use the same case and
        // Version, even if the selection changes meanwhile.
        var detail = _detail;
        if (detail is null)
        {
            return;
        }

        var input = CaseActionDialog.Ask(this, new CaseActionDialogOptions(
            "Streitfall erfassen",
            detail.CustomerName + " – " + detail.InvoiceNumber + ": Der Vorgang wird pausiert; es wird keine Zahlungserinnerung vorgeschlagen. Nicht zulässige Wiedervorlagen entfallen.")
        {
            TextCaption = "Begründung *",
            TextRequired = true,
            DateCaption = "Klär-Wiedervorlage",
            DateOptional = true,
            MinDate = Today,
            DefaultDate = Today.AddDays(7),
            OkText = "Streitfall erfassen"
        });
        // Any non-null result goes ahead. The `!` on Text relies on the dialog requiring text; the
        // follow-up date may be null.
        if (input is not null)
        {
            await ExecuteAsync(detail, "Streitfall erfasst.", token => _cases.RecordDisputeAsync(
                detail.ReceivableCaseId, detail.Version, input.Text!, input.Date, token)).ConfigureAwait(true);
        }
    }

    private async void OnPromiseButtonClick(object? sender, EventArgs e)
    {
        var detail = _detail;
        if (detail is null)
        {
            return;
        }

        var input = CaseActionDialog.Ask(this, new CaseActionDialogOptions(
            "Zahlungsversprechen erfassen",
            detail.CustomerName + " – " + detail.InvoiceNumber + ": Bis einschließlich zum zugesagten Datum wird keine Forderungsaktion vorgeschlagen.")
        {
            DateCaption = "Zahlung zugesagt bis *",
            MinDate = Today,
            DefaultDate = Today.AddDays(7),
            TextCaption = "Notiz (optional)",
            OkText = "Zahlungsversprechen erfassen"
        });
        // Only a result that includes a date goes ahead, because the promise needs a date.
        if (input is { Date: { } promisedDate })
        {
            await ExecuteAsync(detail, "Zahlungsversprechen erfasst.", token =>
                _cases.RecordPaymentPromiseAsync(detail.ReceivableCaseId, detail.Version, promisedDate, input.Text, token)).ConfigureAwait(true);
        }
    }

    private async void OnFollowUpButtonClick(object? sender, EventArgs e)
    {
        var detail = _detail;
        if (detail is null)
        {
            return;
        }

        // Der vorgeschlagene Zweck folgt dem Vorgangsstatus — bei Zahlungsversprechen die
        // Ablaufprüfung, bei Streitfällen die Klär-Erinnerung.
        var reason = detail.CaseStatus switch
        {
            ReceivableStatus.PaymentPromised => FollowUpReason.PaymentPromiseCheck,
            ReceivableStatus.Disputed => FollowUpReason.DisputeReview,
            _ => FollowUpReason.General
        };
        var input = CaseActionDialog.Ask(this, new CaseActionDialogOptions(
            "Wiedervorlage anlegen",
            detail.CustomerName + " – " + detail.InvoiceNumber + ": Je Zweck ist höchstens eine Wiedervorlage offen.")
        {
            DateCaption = "Fällig am *",
            MinDate = Today,
            DefaultDate = Today.AddDays(7),
            AskFollowUpReason = true,
            DefaultFollowUpReason = reason,
            OkText = "Wiedervorlage anlegen"
        });
        // Both a due date and a reason must be returned before anything is scheduled.
        if (input is { Date: { } dueDate, FollowUpReason: { } chosenReason })
        {
            await ExecuteAsync(detail, "Wiedervorlage angelegt.", token =>
                _cases.ScheduleFollowUpAsync(detail.ReceivableCaseId, detail.Version, chosenReason, dueDate, token)).ConfigureAwait(true);
        }
    }

    private async void OnCompleteFollowUpButtonClick(object? sender, EventArgs e)
    {
        var detail = _detail;
        // Acts only when at least one follow-up is open, and it completes only the first one in
        // the list.
        if (detail is not { OpenFollowUps.Count: > 0 })
        {
            return;
        }

        var followUp = detail.OpenFollowUps[0];
        if (UserMessages.Confirm(this, $"Wiedervorlage „{DisplayTexts.For(followUp.Reason)}“ vom {DisplayTexts.FormatDate(followUp.DueDate)} als erledigt markieren?"))
        {
            await ExecuteAsync(detail, "Wiedervorlage erledigt.", token =>
                _cases.CompleteFollowUpAsync(detail.ReceivableCaseId, detail.Version, followUp.FollowUpId, token)).ConfigureAwait(true);
        }
    }

    private async void OnResolveDisputeButtonClick(object? sender, EventArgs e)
    {
        var detail = _detail;
        if (detail is null)
        {
            return;
        }

        var input = CaseActionDialog.Ask(this, new CaseActionDialogOptions(
            "Streitfall klären",
            detail.CustomerName + " – " + detail.InvoiceNumber + ": Der Streitfall wird als geklärt beendet und der Vorgang ist wieder aktiv. Es wird nichts versendet; der Vorgang wird anschließend neu bewertet (z. B. Zahlungserinnerung vorschlagen, wenn er über die Kulanz hinaus überfällig ist). Offene Klär-Wiedervorlagen entfallen.")
        {
            TextCaption = "Ergebnis der Klärung *",
            TextRequired = true,
            OkText = "Streitfall klären"
        });
        if (input is not null)
        {
            await ExecuteAsync(detail, "Streitfall geklärt.", token => _cases.ResolveDisputeAsync(
                detail.ReceivableCaseId, detail.Version, input.Text!, token)).ConfigureAwait(true);
        }
    }

    private async void OnEndPromiseButtonClick(object? sender, EventArgs e)
    {
        var detail = _detail;
        if (detail is null)
        {
            return;
        }

        // A promise without PausedUntil counts as still running. For example, with PausedUntil on
        // the 10th, the 10th itself is still running and needs confirmation, while on the 11th it
        // has expired and needs none.
        var stillRunning = detail.PausedUntil is not { } promisedUntil || Today <= promisedUntil;
        var input = CaseActionDialog.Ask(this, new CaseActionDialogOptions(
            "Zahlungsversprechen beenden",
            detail.CustomerName + " – " + detail.InvoiceNumber + ": "
            + (stillRunning
                ? "Die Zusage läuft noch bis " + DisplayTexts.FormatDate(detail.PausedUntil) + ". "
                : "Die Zusage ist abgelaufen (zugesagt bis " + DisplayTexts.FormatDate(detail.PausedUntil) + "). ")
            + "Das Zahlungsversprechen wird beendet und der Vorgang ist wieder aktiv; er wird anschließend neu bewertet. Es wird nichts versendet. Offene Wiedervorlagen zur Prüfung der Zusage entfallen.")
        {
            TextCaption = "Begründung *",
            TextRequired = true,
            // Ist die Zusage noch nicht abgelaufen, braucht es eine bewusste Bestätigung.
            ConfirmText = stillRunning ? "Ich bestätige, dass die noch laufende Zusage nicht mehr gilt." : null,
            OkText = "Zusage beenden"
        });
        if (input is not null)
        {
            await ExecuteAsync(detail, "Zahlungsversprechen beendet.", token => _cases.EndPaymentPromiseAsync(
                detail.ReceivableCaseId, detail.Version, input.Text!, token)).ConfigureAwait(true);
        }
    }

    private async void OnPaidButtonClick(object? sender, EventArgs e)
    {
        var detail = _detail;
        if (detail is null)
        {
            return;
        }

        // Endgültige Abschluss-Aktion: Gegenbestätigung erzwingen.
        var input = CaseActionDialog.Ask(this, new CaseActionDialogOptions(
            "Als bezahlt erfassen",
            $"{detail.CustomerName} – {detail.InvoiceNumber} ({DisplayTexts.FormatMoney(detail.OpenAmount)} offen): Die Rechnung wird als vollständig "
            + "bezahlt erfasst und der Vorgang endgültig abgeschlossen. Abgeschlossene Vorgänge können nicht wieder geöffnet werden. "
            + "Die Erfassung gilt nur in TorroLix und wird nicht in die Buchhaltung übertragen; meldet ein späterer Import wieder einen offenen Betrag, wird dies als Konflikt angezeigt.")
        {
            TextCaption = "Begründung *",
            TextRequired = true,
            ConfirmText = "Ich bestätige, dass die Rechnung vollständig bezahlt ist.",
            OkText = "Als bezahlt erfassen",
            OkRole = ButtonRole.Success
        });
        // Any non-null result closes the case; the dialog requires both a reason and the
        // confirmation.
        if (input is not null)
        {
            await ExecuteAsync(detail, "Rechnung als bezahlt erfasst; Vorgang abgeschlossen.", token => _cases.MarkInvoicePaidAsync(
                detail.ReceivableCaseId, detail.Version, input.Text!, token)).ConfigureAwait(true);
        }
    }

    private async void OnMailButtonClick(object? sender, EventArgs e)
    {
        var detail = _detail;
        if (detail is null)
        {
            return;
        }

        // The dialog sends through _outbound itself. SendAttempted is read before disposal, and
        // any attempt, successful or not, triggers a reload.
        bool tried;
        using (var dialog = new ComposeMailDialog(_outbound, _logger, detail.ReceivableCaseId, $"{detail.CustomerName} – {detail.InvoiceNumber}"))
        {
            dialog.ShowDialog(this);
            tried = dialog.SendAttempted;
        }

        if (tried)
        {
            await ReloadAsync(detail.ReceivableCaseId).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// The components container holds the binding source, so it is disposed here together with the
    /// base control's children.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// All action buttons start disabled until UpdateActionButtons sees a loaded detail. Grid
    /// columns are bound by DataPropertyName to ReceivableRow properties because
    /// AutoGenerateColumns is off. The toolbar order differs from the order of the fields above.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        var openAmountCellStyle = new DataGridViewCellStyle();
        var dueDateCellStyle = new DataGridViewCellStyle();
        var daysOverdueCellStyle = new DataGridViewCellStyle();
        var nextFollowUpCellStyle = new DataGridViewCellStyle();
        viewToolStrip = new ToolStrip();
        refreshButton = new ToolStripButton();
        toolStripSeparator = new ToolStripSeparator();
        filterLabel = new ToolStripLabel();
        filterComboBox = new ToolStripComboBox();
        countLabel = new ToolStripLabel();
        actionSeparator = new ToolStripSeparator();
        disputeButton = new ToolStripButton();
        promiseButton = new ToolStripButton();
        followUpButton = new ToolStripButton();
        completeFollowUpButton = new ToolStripButton();
        resolveDisputeButton = new ToolStripButton();
        endPromiseButton = new ToolStripButton();
        paidButton = new ToolStripButton();
        mailButton = new ToolStripButton();
        splitContainer = new SplitContainer();
        receivablesGrid = new DataGridView();
        priorityColumn = new DataGridViewTextBoxColumn();
        customerColumn = new DataGridViewTextBoxColumn();
        invoiceNumberColumn = new DataGridViewTextBoxColumn();
        openAmountColumn = new DataGridViewTextBoxColumn();
        currencyColumn = new DataGridViewTextBoxColumn();
        dueDateColumn = new DataGridViewTextBoxColumn();
        daysOverdueColumn = new DataGridViewTextBoxColumn();
        statusColumn = new DataGridViewTextBoxColumn();
        proposedActionColumn = new DataGridViewTextBoxColumn();
        reasonColumn = new DataGridViewTextBoxColumn();
        nextFollowUpColumn = new DataGridViewTextBoxColumn();
        reviewHintColumn = new DataGridViewTextBoxColumn();
        receivablesBindingSource = new BindingSource(components);
        detailView = new ReceivableDetailView();
        viewToolStrip.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)splitContainer).BeginInit();
        splitContainer.Panel1.SuspendLayout();
        splitContainer.Panel2.SuspendLayout();
        splitContainer.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)receivablesGrid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)receivablesBindingSource).BeginInit();
        SuspendLayout();
        //
        // viewToolStrip
        //
        viewToolStrip.GripStyle = ToolStripGripStyle.Hidden;
        viewToolStrip.Items.AddRange(new ToolStripItem[]
        {
            refreshButton, toolStripSeparator, filterLabel, filterComboBox, countLabel, actionSeparator,
            disputeButton, resolveDisputeButton, promiseButton, endPromiseButton, followUpButton,
            completeFollowUpButton, paidButton, mailButton
        });
        viewToolStrip.Location = new Point(0, 0);
        viewToolStrip.Name = "viewToolStrip";
        viewToolStrip.Padding = new Padding(8, 2, 8, 2);
        viewToolStrip.Size = new Size(1000, 27);
        viewToolStrip.TabIndex = 0;
        //
        // refreshButton
        //
        refreshButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        refreshButton.Name = "refreshButton";
        refreshButton.Text = "&Aktualisieren";
        refreshButton.Click += OnRefreshButtonClick;
        //
        // toolStripSeparator
        //
        toolStripSeparator.Name = "toolStripSeparator";
        //
        // filterLabel
        //
        filterLabel.Name = "filterLabel";
        filterLabel.Text = "Filter:";
        //
        // filterComboBox
        //
        filterComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        filterComboBox.Name = "filterComboBox";
        filterComboBox.Size = new Size(160, 23);
        filterComboBox.SelectedIndexChanged += OnFilterChanged;
        //
        // countLabel
        //
        countLabel.Name = "countLabel";
        countLabel.Margin = new Padding(8, 1, 0, 2);
        //
        // actionSeparator
        //
        actionSeparator.Name = "actionSeparator";
        //
        // disputeButton
        //
        disputeButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        disputeButton.Enabled = false;
        disputeButton.Name = "disputeButton";
        disputeButton.Text = "&Streitfall …";
        disputeButton.Click += OnDisputeButtonClick;
        //
        // promiseButton
        //
        promiseButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        promiseButton.Enabled = false;
        promiseButton.Name = "promiseButton";
        promiseButton.Text = "&Zahlungsversprechen …";
        promiseButton.Click += OnPromiseButtonClick;
        //
        // followUpButton
        //
        followUpButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        followUpButton.Enabled = false;
        followUpButton.Name = "followUpButton";
        followUpButton.Text = "&Wiedervorlage …";
        followUpButton.Click += OnFollowUpButtonClick;
        //
        // completeFollowUpButton
        //
        completeFollowUpButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        completeFollowUpButton.Enabled = false;
        completeFollowUpButton.Name = "completeFollowUpButton";
        completeFollowUpButton.Text = "Wiedervorlage &erledigt";
        completeFollowUpButton.Click += OnCompleteFollowUpButtonClick;
        //
        // resolveDisputeButton
        //
        resolveDisputeButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        resolveDisputeButton.Enabled = false;
        resolveDisputeButton.Name = "resolveDisputeButton";
        resolveDisputeButton.Text = "Streitfall &klären …";
        resolveDisputeButton.Click += OnResolveDisputeButtonClick;
        //
        // endPromiseButton
        //
        endPromiseButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        endPromiseButton.Enabled = false;
        endPromiseButton.Name = "endPromiseButton";
        endPromiseButton.Text = "Zusage bee&nden …";
        endPromiseButton.Click += OnEndPromiseButtonClick;
        //
        // paidButton
        //
        paidButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        paidButton.Enabled = false;
        paidButton.Name = "paidButton";
        paidButton.Text = "Als &bezahlt …";
        paidButton.Click += OnPaidButtonClick;
        //
        // mailButton
        //
        mailButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        mailButton.Enabled = false;
        mailButton.Name = "mailButton";
        mailButton.Text = "E-&Mail …";
        mailButton.Click += OnMailButtonClick;
        //
        // splitContainer
        //
        splitContainer.Dock = DockStyle.Fill;
        splitContainer.Location = new Point(0, 27);
        splitContainer.Name = "splitContainer";
        splitContainer.Orientation = Orientation.Horizontal;
        splitContainer.Size = new Size(1000, 573);
        splitContainer.Panel1.Controls.Add(receivablesGrid);
        splitContainer.Panel1MinSize = 120;
        splitContainer.Panel2.Controls.Add(detailView);
        splitContainer.Panel2MinSize = 160;
        splitContainer.SplitterDistance = 300;
        splitContainer.TabIndex = 1;
        //
        // receivablesGrid
        //
        receivablesGrid.AllowUserToAddRows = false;
        receivablesGrid.AllowUserToDeleteRows = false;
        receivablesGrid.AllowUserToResizeRows = false;
        receivablesGrid.AutoGenerateColumns = false;
        receivablesGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        receivablesGrid.BackgroundColor = SystemColors.Window;
        receivablesGrid.BorderStyle = BorderStyle.None;
        receivablesGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        receivablesGrid.Columns.AddRange(new DataGridViewColumn[]
        {
            priorityColumn, customerColumn, invoiceNumberColumn, openAmountColumn, currencyColumn, dueDateColumn,
            daysOverdueColumn, statusColumn, proposedActionColumn, reasonColumn, nextFollowUpColumn, reviewHintColumn
        });
        receivablesGrid.DataSource = receivablesBindingSource;
        receivablesGrid.Dock = DockStyle.Fill;
        receivablesGrid.Location = new Point(0, 0);
        receivablesGrid.MultiSelect = false;
        receivablesGrid.Name = "receivablesGrid";
        receivablesGrid.ReadOnly = true;
        receivablesGrid.RowHeadersVisible = false;
        receivablesGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        receivablesGrid.Size = new Size(1000, 300);
        receivablesGrid.TabIndex = 0;
        receivablesGrid.CellFormatting += OnGridCellFormatting;
        //
        // priorityColumn
        //
        priorityColumn.DataPropertyName = "Priority";
        priorityColumn.FillWeight = 80f;
        priorityColumn.HeaderText = "Priorität";
        priorityColumn.Name = "priorityColumn";
        priorityColumn.ReadOnly = true;
        //
        // customerColumn
        //
        customerColumn.DataPropertyName = "CustomerName";
        customerColumn.FillWeight = 170f;
        customerColumn.HeaderText = "Kunde";
        customerColumn.Name = "customerColumn";
        customerColumn.ReadOnly = true;
        //
        // invoiceNumberColumn
        //
        invoiceNumberColumn.DataPropertyName = "InvoiceNumber";
        invoiceNumberColumn.FillWeight = 100f;
        invoiceNumberColumn.HeaderText = "Rechnung";
        invoiceNumberColumn.Name = "invoiceNumberColumn";
        invoiceNumberColumn.ReadOnly = true;
        //
        // openAmountColumn
        //
        openAmountColumn.DataPropertyName = "OpenAmount";
        openAmountCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        openAmountCellStyle.Format = "N2";
        openAmountColumn.DefaultCellStyle = openAmountCellStyle;
        openAmountColumn.FillWeight = 90f;
        openAmountColumn.HeaderText = "Offener Betrag";
        openAmountColumn.Name = "openAmountColumn";
        openAmountColumn.ReadOnly = true;
        //
        // currencyColumn
        //
        currencyColumn.DataPropertyName = "Currency";
        currencyColumn.FillWeight = 45f;
        currencyColumn.HeaderText = "Währung";
        currencyColumn.Name = "currencyColumn";
        currencyColumn.ReadOnly = true;
        //
        // dueDateColumn
        //
        dueDateColumn.DataPropertyName = "DueDate";
        dueDateCellStyle.Format = "d";
        dueDateColumn.DefaultCellStyle = dueDateCellStyle;
        dueDateColumn.FillWeight = 75f;
        dueDateColumn.HeaderText = "Fällig am";
        dueDateColumn.Name = "dueDateColumn";
        dueDateColumn.ReadOnly = true;
        //
        // daysOverdueColumn
        //
        daysOverdueColumn.DataPropertyName = "DaysOverdue";
        daysOverdueCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        daysOverdueCellStyle.NullValue = "";
        daysOverdueColumn.DefaultCellStyle = daysOverdueCellStyle;
        daysOverdueColumn.FillWeight = 60f;
        daysOverdueColumn.HeaderText = "Tage überfällig";
        daysOverdueColumn.Name = "daysOverdueColumn";
        daysOverdueColumn.ReadOnly = true;
        //
        // statusColumn
        //
        statusColumn.DataPropertyName = "Status";
        statusColumn.FillWeight = 110f;
        statusColumn.HeaderText = "Vorgangsstatus";
        statusColumn.Name = "statusColumn";
        statusColumn.ReadOnly = true;
        //
        // proposedActionColumn
        //
        proposedActionColumn.DataPropertyName = "ProposedAction";
        proposedActionColumn.FillWeight = 150f;
        proposedActionColumn.HeaderText = "Vorgeschlagene Aktion";
        proposedActionColumn.Name = "proposedActionColumn";
        proposedActionColumn.ReadOnly = true;
        //
        // reasonColumn
        //
        reasonColumn.DataPropertyName = "Reason";
        reasonColumn.FillWeight = 220f;
        reasonColumn.HeaderText = "Begründung";
        reasonColumn.Name = "reasonColumn";
        reasonColumn.ReadOnly = true;
        //
        // nextFollowUpColumn
        //
        nextFollowUpColumn.DataPropertyName = "NextFollowUp";
        nextFollowUpCellStyle.Format = "d";
        nextFollowUpCellStyle.NullValue = "–";
        nextFollowUpColumn.DefaultCellStyle = nextFollowUpCellStyle;
        nextFollowUpColumn.FillWeight = 100f;
        nextFollowUpColumn.HeaderText = "Nächste Wiedervorlage";
        nextFollowUpColumn.Name = "nextFollowUpColumn";
        nextFollowUpColumn.ReadOnly = true;
        //
        // reviewHintColumn
        //
        reviewHintColumn.DataPropertyName = "ReviewHint";
        reviewHintColumn.FillWeight = 100f;
        reviewHintColumn.HeaderText = "Review-Hinweis";
        reviewHintColumn.Name = "reviewHintColumn";
        reviewHintColumn.ReadOnly = true;
        //
        // receivablesBindingSource
        //
        receivablesBindingSource.CurrentChanged += OnCurrentReceivableChanged;
        //
        // detailView
        //
        detailView.Dock = DockStyle.Fill;
        detailView.Location = new Point(0, 0);
        detailView.Name = "detailView";
        detailView.Size = new Size(1000, 269);
        detailView.TabIndex = 0;
        //
        // ReceivablesView
        //
        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(splitContainer);
        Controls.Add(viewToolStrip);
        Name = "ReceivablesView";
        Size = new Size(1000, 600);
        viewToolStrip.ResumeLayout(false);
        viewToolStrip.PerformLayout();
        splitContainer.Panel1.ResumeLayout(false);
        splitContainer.Panel2.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)splitContainer).EndInit();
        splitContainer.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)receivablesGrid).EndInit();
        ((System.ComponentModel.ISupportInitialize)receivablesBindingSource).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// Wraps a filter value for the combo box. ToString gives its display text, and record equality
    /// compares the filter value.
    /// </summary>
    private sealed record FilterChoice(WorkQueueFilter Filter)
    {
        public override string ToString() => DisplayTexts.For(Filter);
    }
}
