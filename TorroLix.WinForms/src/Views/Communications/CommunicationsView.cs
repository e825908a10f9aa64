/*
 * Shows the mailbox messages in a sortable grid, filtered from the toolbar, with a detail pane
 * below for the selected message. Service calls run on the thread pool, and each await resumes on
 * the UI thread before controls are touched. A change of the current row starts a cancellable
 * detail load, which fills the header, hints, attachments, body and AI panel. Assign, unassign and
 * the delivery confirmations go through ExecuteAsync, which lets only one action run at a time and
 * then reloads with the same message selected. The mailbox sync reports progress and has its own
 * cancellation source. Every token is linked to a lifetime source that is cancelled when the
 * view's handle is finally destroyed.
 */
using TorroLix.Application.Communications;
using TorroLix.Application.Receivables;
using TorroLix.Domain.Communications;
using TorroLix.WinForms.Common;
using TorroLix.WinForms.Theming;
using Microsoft.Extensions.Logging;

namespace TorroLix.WinForms.Views.Communications;

internal sealed partial class CommunicationsView : UserControl, IActivatableView
{
    private readonly CommunicationService _communications;
    private readonly MailboxSyncService _sync;
    private readonly ReceivableWorkQueueService _workQueue;
    private readonly AiAnalysisPanel _aiPanel;
    private readonly ILogger<CommunicationsView> _logger;
    /// <summary>
    /// Cancelled only in OnHandleDestroyed. Every load, action and sync uses this token or a source
    /// linked to it, so closing the view stops all of them.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Non-null exactly while a sync runs. OnSyncButtonClick uses it to refuse a second start, and
    /// OnCancelSyncButtonClick cancels through it.
    /// </summary>
    private CancellationTokenSource? _syncCancellation;
    /// <summary>
    /// Points to the newest detail load's source. A new load cancels the previous one through it,
    /// and only the load that still owns it sets it back to null.
    /// </summary>
    private CancellationTokenSource? _detailLoad;
    /// <summary>
    /// The detail currently shown. It is null while a load is pending or when nothing is selected,
    /// and every action handler returns early in that case.
    /// </summary>
    private CommunicationDetail? _detail;
    /// <summary>
    /// True while ExecuteAsync runs an action. A second action started meanwhile returns at once
    /// without doing anything.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set while the constructor fills the combo box, so that selecting the first entry does not
    /// trigger a reload before the view is activated.
    /// </summary>
    private bool _suppressFilterEvent;

    public CommunicationsView(
        CommunicationService communications,
        MailboxSyncService sync,
        ReceivableWorkQueueService workQueue,
        AiAnalysisPanel aiPanel,
        ILogger<CommunicationsView> logger)
    {
        // All dependencies are checked before InitializeComponent, so a missing service fails here
        // and not later in an event handler.
        ArgumentNullException.ThrowIfNull(communications);
        ArgumentNullException.ThrowIfNull(sync);
        ArgumentNullException.ThrowIfNull(workQueue);
        ArgumentNullException.ThrowIfNull(aiPanel);
        ArgumentNullException.ThrowIfNull(logger);

        _communications = communications;
        _sync = sync;
        _workQueue = workQueue;
        _aiPanel = aiPanel;
        _logger = logger;

        InitializeComponent();
        ApplyStyles();

        // KI-Bereich zwischen Anhängen und Nachrichtentext einordnen
        detailTable.Controls.Add(_aiPanel, 0, 3);
        // A send attempt reloads and keeps the current row selected. A review decision reloads and
        // selects the message id that comes with the event.
        _aiPanel.SendAttempted += async (_, _) => await ReloadAsync().ConfigureAwait(true);
        _aiPanel.ReviewDecided += async (_, messageId) => await ReloadAsync(messageId).ConfigureAwait(true);

        // An empty list of the row type is bound first, so the grid and CurrentChanged already
        // work against the right item type before the first reload.
        messagesBindingSource.DataSource = new SortableBindingList<CommunicationRow>([]);

        _suppressFilterEvent = true;
        // Adds one entry per enum value in declaration order. Index 0 becomes the initial filter.
        foreach (var filter in Enum.GetValues<CommunicationFilter>())
        {
            filterComboBox.Items.Add(new FilterChoice(filter));
        }
        filterComboBox.SelectedIndex = 0;
        _suppressFilterEvent = false;

        // Until ActivateAsync loads the list, the detail pane shows only this placeholder.
        ShowNoSelection("Keine Nachricht ausgewählt.");
    }

    private void ApplyStyles()
    {
        UiStyler.StyleActionBar(viewToolStrip);
        UiStyler.ApplyButton(refreshButton, ButtonRole.Secondary);
        UiStyler.ApplyButton(syncButton, ButtonRole.Primary);
        UiStyler.ApplyButton(cancelSyncButton, ButtonRole.Secondary);
        UiStyler.ApplyButton(assignButton, ButtonRole.Primary);
        UiStyler.ApplyButton(unassignButton, ButtonRole.Secondary);
        UiStyler.ApplyButton(confirmSentButton, ButtonRole.Success);
        UiStyler.ApplyButton(confirmNotSentButton, ButtonRole.Secondary);
        UiStyler.StyleGrid(messagesGrid);

        // Only the status column gets per-row colouring, handled in OnGridCellFormatting.
        messagesGrid.CellFormatting += OnGridCellFormatting;
    }

    private void OnGridCellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // Header cells arrive with RowIndex -1 and are skipped, as are all other columns.
        if (e.ColumnIndex != statusColumn.Index || e.RowIndex < 0)
        {
            return;
        }

        if (messagesGrid.Rows[e.RowIndex].DataBoundItem is not CommunicationRow row)
        {
            return;
        }

        UiStyler.ApplyCellStatus(e.CellStyle, RoleOf(row.Item));
    }

    /// <summary>
    /// A delivery status, when present, decides the role alone. Without one, content Complete or
    /// NoText is Neutral and any other content status is Warning.
    /// </summary>
    private static StatusRole RoleOf(CommunicationListItem item)
    {
        if (item.DeliveryStatus is { } delivery)
        {
            return StatusRoles.For(delivery);
        }

        return item.ContentStatus is MessageContentStatus.Complete or MessageContentStatus.NoText
            ? StatusRole.Neutral
            : StatusRole.Warning;
    }

    /// <summary>
    /// With no item selected, the filter falls back to All.
    /// </summary>
    private CommunicationFilter SelectedFilter
        => filterComboBox.SelectedItem is FilterChoice choice ? choice.Filter : CommunicationFilter.All;

    /// <summary>
    /// Each activation reloads with the current filter and keeps the previously selected message if
    /// it is still in the list.
    /// </summary>
    public async Task ActivateAsync(CancellationToken cancellationToken)
    {
        await ReloadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// RecreatingHandle is true when WinForms only rebuilds the handle while the control lives on.
    /// Only a final destroy cancels the lifetime, sync and detail sources.
    /// </summary>
    protected override void OnHandleDestroyed(EventArgs e)
    {
        if (!RecreatingHandle)
        {
            _lifetime.Cancel();
            _syncCancellation?.Cancel();
            _detailLoad?.Cancel();
        }

        base.OnHandleDestroyed(e);
    }

    /// <summary>
    /// The multiline TextBox breaks lines only on Environment.NewLine, so bare LF characters are
    /// converted. For example, "a\nb" becomes "a\r\nb" on Windows. Null and empty both give an
    /// empty string.
    /// </summary>
    private static string Body(string? text)
        => string.IsNullOrEmpty(text) ? string.Empty : text.Replace("\n", Environment.NewLine, StringComparison.Ordinal);

    // ------------------------------------------------------------------
    // Laden
    // ------------------------------------------------------------------

    private async Task ReloadAsync(Guid? selectMessageId = null)
    {
        // An explicit id wins over the current row's id. If there is neither, selected is null and
        // the first row is chosen below.
        var selected = selectMessageId ?? (messagesBindingSource.Current as CommunicationRow)?.MessageId;
        var filter = SelectedFilter;
        try
        {
            // The filter is read on the UI thread before the call. ConfigureAwait(true) brings the
            // result back to the UI thread for binding.
            var items = await Task.Run(() => _communications.GetListAsync(filter, _lifetime.Token), _lifetime.Token)
                .ConfigureAwait(true);
            var rows = items.Select(CommunicationRow.From).ToList();
            // Replacing the DataSource moves Current, which raises OnCurrentMessageChanged and
            // starts its own detail load. The explicit load below cancels that one through
            // _detailLoad.
            // Mono's grid moves to the old row while it rebinds and fails when that row is beyond the new list.
            messagesBindingSource.Position = 0;
            messagesBindingSource.DataSource = new SortableBindingList<CommunicationRow>(rows);

            // With no rows there is no current item. The pane shows a message that depends on
            // whether a filter other than All is narrowing the list.
            if (rows.Count == 0)
            {
                ShowNoSelection(filter == CommunicationFilter.All
                    ? "Es sind noch keine Nachrichten vorhanden. Über „Postfach abrufen“ werden neue Nachrichten des Forderungspostfachs geladen."
                    : "Für diesen Filter gibt es keine Nachrichten.");
                return;
            }

            // FindIndex returns -1 when the id is null or no longer listed, and Math.Max then
            // selects the first row. For example, if the message was filtered out, row 0 is
            // selected.
            var index = rows.FindIndex(r => r.MessageId == selected);
            messagesBindingSource.Position = Math.Max(index, 0);

            // This explicit load supersedes the one that CurrentChanged started during rebinding.
            if (messagesBindingSource.Current is CommunicationRow current)
            {
                await LoadDetailAsync(current.MessageId).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Any other failure is logged and reported, including a cancellation not caused by the
            // lifetime token.
            _logger.LogError(exception, "Die Kommunikation konnte nicht geladen werden.");
            UserMessages.ShowError(this, "Die Nachrichten konnten nicht geladen werden. Bitte versuchen Sie es erneut.");
        }
    }

    /// <summary>
    /// Loads one message's detail while older loads are dropped, so only the latest click can fill
    /// the pane.
    /// </summary>
    private async Task LoadDetailAsync(Guid messageId)
    {
        // Vorheriges Detail abbrechen: schnelles Klicken zwischen Nachrichten darf
        // keine veralteten Daten einblenden
        _detailLoad?.Cancel();
        // The source is linked to the lifetime so closing the view cancels it, and the using
        // disposes it when the method ends.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _detailLoad = cancellation;

        // The old detail is cleared before the await, so action buttons cannot act on the previous
        // message while the new one loads.
        _detail = null;
        UpdateButtons();

        try
        {
            var detail = await Task.Run(() => _communications.GetDetailAsync(messageId, cancellation.Token), cancellation.Token)
                .ConfigureAwait(true);
            // A newer load may cancel this one after the service call has already returned without
            // throwing. Its result is then dropped instead of shown.
            if (cancellation.IsCancellationRequested)
            {
                return;
            }

            // A null result is shown as a not-found message with a prompt to refresh.
            if (detail is null)
            {
                ShowNoSelection("Die Nachricht wurde nicht gefunden. Bitte aktualisieren.");
                return;
            }

            _detail = detail;
            ShowDetail(detail);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Other errors are logged, and the pane is reset instead of keeping stale detail.
            _logger.LogError(exception, "Nachrichtendetail konnte nicht geladen werden.");
            ShowNoSelection("Die Nachricht konnte nicht geladen werden.");
        }
        finally
        {
            // A newer load may already have replaced the field. Only the load that still owns it
            // clears it, so the newer source stays cancellable.
            if (ReferenceEquals(_detailLoad, cancellation))
            {
                _detailLoad = null;
            }

            // UpdateButtons is called on every exit path, after _detail has been set or left null.
            UpdateButtons();
        }
    }

    /// <summary>
    /// Fills the detail pane from one loaded detail and hands the message to the AI panel. It runs
    /// on the UI thread after LoadDetailAsync.
    /// </summary>
    private void ShowDetail(CommunicationDetail detail)
    {
        var item = detail.Summary;

        // ------- Kopf: Richtung, Zeit, Absender, Empfänger, Betreff -------
        var headerLines = new List<string>
        {
            ($"{DisplayTexts.For(item.Direction)} · {DisplayTexts.FormatLocal(item.AtUtc)}" +
                (detail.HeaderDateUtc is { } headerDate
                    ? $" (Datum laut Nachricht: {DisplayTexts.FormatLocal(headerDate)})"
                    : string.Empty)),
            "Von: " + detail.Sender,
            "An: " + (detail.Recipients.Length == 0 ? "–" : detail.Recipients),
            "Betreff: " + (item.Subject.Length == 0 ? "(ohne Betreff)" : item.Subject),
            (item.ReceivableCaseId is not null
                ? $"Zuordnung: {item.CustomerName} – Rechnung {item.InvoiceNumber}" +
                    (item.AssignmentSource is { } source ? $" ({DisplayTexts.AssignmentText(source)})" : string.Empty)
                : "Zuordnung: unzugeordnet"),
        };
        // The first header line adds the date from the message header only when it is present. The
        // assignment line adds its source only when one is set.
        headerLabel.Text = string.Join(Environment.NewLine, headerLines);

        // ------- Hinweise: Zuordnungshinweis, Versand, Inhalt -------
        var hintLines = new List<string>();
        // The hint role starts at Information and is raised with Math.Max on the numeric
        // StatusRole values. The label therefore takes the highest-valued role among all hints.
        var hintRole = StatusRole.Information;

        // A correlation hint appears only for inbound messages. The candidate count is added only
        // above one; for example, 3 candidates append " (3 mögliche Vorgänge)".
        if (item.CorrelationReason is { } reason && item.Direction == CommunicationDirection.Inbound)
        {
            hintLines.Add("Zuordnungshinweis: " + DisplayTexts.For(reason) +
                (item.CandidateCount > 1 ? $" ({item.CandidateCount} mögliche Vorgänge)" : string.Empty));
        }

        if (item.DeliveryStatus is { } delivery)
        {
            hintRole = (StatusRole)Math.Max((int)hintRole, (int)StatusRoles.For(delivery));
            hintLines.Add("Versandstatus: " + DisplayTexts.For(delivery) +
                (detail.FailureReason is { } failure ? " – " + DisplayTexts.For(failure) : string.Empty));

            // CanResolveDelivery also gates the two confirm handlers, so this text appears exactly
            // when those actions are allowed.
            if (detail.CanResolveDelivery)
            {
                hintLines.Add("Der Ausgang des Versands ist unklar. Es wird nicht automatisch erneut gesendet. " +
                    "Bitte prüfen (z. B. im Postfach unter „Gesendet“ oder beim Kunden) und anschließend bestätigen.");
            }
        }

        // Content that is neither Complete nor NoText adds a hint and raises the role to at least
        // Warning.
        if (item.ContentStatus is not (MessageContentStatus.Complete or MessageContentStatus.NoText))
        {
            hintLines.Add("Inhalt: " + DisplayTexts.For(item.ContentStatus));
            hintRole = (StatusRole)Math.Max((int)hintRole, (int)StatusRole.Warning);
        }

        // With no hints the joined text is empty.
        UiStyler.ShowStatus(hintLabel, hintRole, string.Join(Environment.NewLine, hintLines));

        // ------- Anhänge: nur Metadaten (Name, Typ, Größe) -------
        attachmentsLabel.Text = item.AttachmentCount == 0
            ? "Keine Anhänge."
            : $"Anhänge ({item.AttachmentCount}, nur Angaben – werden nicht geöffnet oder gespeichert): " +
              string.Join("; ", detail.Attachments.Select(a =>
                  $"{a.FileName} ({a.ContentType}, {DisplayTexts.FileSize(a.SizeBytes)})"));

        // A null body shows a placeholder. An empty string goes through Body and leaves the box
        // empty.
        bodyTextBox.Text = detail.Body is null ? "(kein Textinhalt)" : Body(detail.Body);
        // Moves the caret to the start, so the body opens at its top.
        bodyTextBox.SelectionStart = 0;

        // ------- KI-Bereich aktualisieren -------
        _aiPanel.ShowMessageAsync(item.MessageId,
            item.ReceivableCaseId is null ? null : item.CustomerName + " – Rechnung " + item.InvoiceNumber);
    }

    /// <summary>
    /// Cancels any pending detail load, so a late result cannot overwrite this message. It then
    /// clears the pane and the AI panel.
    /// </summary>
    private void ShowNoSelection(string message)
    {
        _detailLoad?.Cancel();
        _detail = null;
        headerLabel.Text = message;
        UiStyler.ShowStatus(hintLabel, StatusRole.Neutral, null);
        attachmentsLabel.Text = string.Empty;
        bodyTextBox.Clear();
        _aiPanel.ShowMessageAsync(null, null);
        UpdateButtons();
    }

    // ------------------------------------------------------------------
    // Aktionen
    // ------------------------------------------------------------------

    private async Task ExecuteAsync(CommunicationDetail detail, string success, Func<CancellationToken, Task> action)
    {
        // Re-entry guard. Without it, a second click during an action would start a parallel
        // write.
        if (_busy)
        {
            return;
        }

        _busy = true;
        UpdateButtons();
        UseWaitCursor = true;
        try
        {
            // The action runs on the thread pool with the lifetime token. The success text is set
            // only if the action completes.
            await Task.Run(() => action(_lifetime.Token), _lifetime.Token).ConfigureAwait(true);
            statusLabel.Text = success;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // Returning here skips the reload, because the view is being destroyed.
            return;
        }
        catch (Exception exception) when (exception is CommunicationChangedException
            or TorroLix.Domain.Common.DomainRuleViolationException or TorroLix.Application.Common.EntityNotFoundException)
        {
            // These exception types are reported with their own message. Any other exception is
            // logged and shown with a generic text.
            UserMessages.ShowError(this, exception.Message);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Aktion an Nachricht {MessageId} fehlgeschlagen.", detail.Summary.MessageId);
            UserMessages.ShowError(this, "Die Aktion konnte nicht gespeichert werden; es wurden keine Daten geändert.");
        }
        finally
        {
            // The flag is reset before the reload, so the buttons are enabled again once
            // UpdateButtons runs.
            _busy = false;
            UseWaitCursor = false;
        }

        // The reload runs after success and after a reported failure, so the list shows the stored
        // state with the same message reselected.
        await ReloadAsync(detail.Summary.MessageId).ConfigureAwait(true);
    }

    private async void OnRefreshButtonClick(object? sender, EventArgs e)
        => await ReloadAsync().ConfigureAwait(true);

    private async void OnFilterChanged(object? sender, EventArgs e)
    {
        // Ignored while the constructor fills the combo box.
        if (!_suppressFilterEvent)
        {
            await ReloadAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// CurrentChanged also fires when the data source is replaced. With an empty list, Current is
    /// null and nothing is loaded.
    /// </summary>
    private async void OnCurrentMessageChanged(object? sender, EventArgs e)
    {
        if (messagesBindingSource.Current is CommunicationRow row)
        {
            await LoadDetailAsync(row.MessageId).ConfigureAwait(true);
        }
    }

    private async void OnSyncButtonClick(object? sender, EventArgs e)
    {
        // A sync is already running, so a second click is ignored.
        if (_syncCancellation is not null)
        {
            return;
        }

        // Linked to the lifetime, so both the cancel button and closing the view stop the sync.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _syncCancellation = cancellation;
        syncProgressBar.Value = 0;
        syncProgressBar.Visible = true;
        statusLabel.Text = "Postfach wird abgerufen …";
        UpdateButtons();

        // The Progress instance is created on the UI thread, so its callback runs there. Maximum
        // is at least 1 so a total of 0 still gives a valid range, and Value is clamped to it; for
        // example, 5 processed of 3 total shows 3 of 3.
        var progress = new Progress<MailSyncProgress>(p =>
        {
            syncProgressBar.Maximum = Math.Max(1, p.Total);
            syncProgressBar.Value = Math.Min(p.Processed, syncProgressBar.Maximum);
            statusLabel.Text = "Postfach wird abgerufen … " +
                p.Processed.ToString(System.Globalization.CultureInfo.CurrentCulture) + " von " +
                p.Total.ToString(System.Globalization.CultureInfo.CurrentCulture);
        });

        try
        {
            // The status line is set from the result whatever its status.
            var result = await Task.Run(() => _sync.SyncAsync(progress, cancellation.Token), cancellation.Token)
                .ConfigureAwait(true);
            statusLabel.Text = SyncText(result);

            // These three statuses are also shown in an error dialog. Completed and AlreadyRunning
            // appear only in the status line.
            if (result.Status is MailSyncStatus.NotConfigured or MailSyncStatus.MissingCredentials
                or MailSyncStatus.Failed)
            {
                UserMessages.ShowError(this, SyncText(result));
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Reached for a user cancel or a lifetime cancel, since both go through the linked
            // source.
            statusLabel.Text = "Abruf abgebrochen. Bereits gespeicherte Nachrichten bleiben erhalten; der nächste Abruf setzt fort.";
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Postfach-Synchronisation fehlgeschlagen.");
            statusLabel.Text = "Abruf fehlgeschlagen.";
            UserMessages.ShowError(this, "Das Postfach konnte nicht abgerufen werden. Bereits gespeicherte Nachrichten bleiben erhalten.");
        }
        finally
        {
            // Cleared before the reload, so a new sync can be started at once.
            _syncCancellation = null;
            syncProgressBar.Visible = false;
            UpdateButtons();
        }

        // After the view is destroyed, the list is not reloaded.
        if (!_lifetime.IsCancellationRequested)
        {
            await ReloadAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Only signals cancellation. The status line changes again once the sync task ends.
    /// </summary>
    private void OnCancelSyncButtonClick(object? sender, EventArgs e)
    {
        _syncCancellation?.Cancel();
        statusLabel.Text = "Abruf wird abgebrochen …";
    }

    /// <summary>
    /// Completed with Imported 4, AutoAssigned 2, Skipped 10 and Problems 0 gives "Abruf
    /// abgeschlossen: 4 neu, davon 2 automatisch zugeordnet; 10 bereits vorhanden.". The default
    /// branch covers Failed and any other status.
    /// </summary>
    private static string SyncText(MailSyncResult result) => result.Status switch
    {
        MailSyncStatus.Completed => $"Abruf abgeschlossen: {result.Imported} neu, davon {result.AutoAssigned} automatisch zugeordnet; {result.Skipped} bereits vorhanden" +
            (result.Problems > 0 ? $"; {result.Problems} mit Prüfhinweis" : string.Empty) + ".",
        MailSyncStatus.NotConfigured => "Das Forderungspostfach ist noch nicht eingerichtet (Einstellungen).",
        MailSyncStatus.MissingCredentials => "Für das Forderungspostfach ist kein Passwort hinterlegt (Einstellungen).",
        MailSyncStatus.AlreadyRunning => "Es läuft bereits ein Abruf.",
        _ => "Abruf fehlgeschlagen: Posteingang " + (result.Error is { } error ? DisplayTexts.For(error) : "nicht erreichbar")
            + ". Bereits gespeichert: " + result.Imported.ToString(System.Globalization.CultureInfo.CurrentCulture) + " neue Nachrichten.",
    };

    private async void OnAssignButtonClick(object? sender, EventArgs e)
    {
        // A snapshot is taken because _detail can change during the awaits below.
        var detail = _detail;
        if (detail is null)
        {
            return;
        }

        // Wählbare Vorgänge: offene Forderungen
        IReadOnlyList<ReceivableWorkItem> cases;
        try
        {
            // All work queue items are loaded as the candidates for the dialog.
            var result = await Task.Run(
                () => _workQueue.GetWorkQueueAsync(WorkQueueFilter.All, _lifetime.Token),
                _lifetime.Token).ConfigureAwait(true);
            cases = result.Items;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Failures are logged and reported, and no dialog is opened.
            _logger.LogError(exception, "Vorgänge für die Zuordnung konnten nicht geladen werden.");
            UserMessages.ShowError(this, "Die Vorgänge konnten nicht geladen werden.");
            return;
        }

        using var dialog = new AssignCaseDialog(detail, cases);
        // Cancelling the dialog, or closing it without a selected case, does nothing.
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.SelectedCaseId is not { } target)
        {
            return;
        }

        // Sends the case id the message had when its detail was loaded, together with the chosen
        // target.
        await ExecuteAsync(detail, "Nachricht zugeordnet.",
            token => _communications.AssignAsync(detail.Summary.MessageId, detail.Summary.ReceivableCaseId, target, token))
            .ConfigureAwait(true);
    }

    private async void OnUnassignButtonClick(object? sender, EventArgs e)
    {
        var detail = _detail;
        // Only an assigned message can be unassigned, and its current case id is sent along.
        if (detail?.Summary?.ReceivableCaseId is not { } current)
        {
            return;
        }

        // Nothing changes unless the user confirms.
        if (!UserMessages.Confirm(this, "Die Zuordnung dieser Nachricht aufheben? Die Nachricht bleibt erhalten und erscheint wieder unter „Unzugeordnet“."))
        {
            return;
        }

        await ExecuteAsync(detail, "Zuordnung aufgehoben.",
            token => _communications.UnassignAsync(detail.Summary.MessageId, current, token)).ConfigureAwait(true);
    }

    private async void OnConfirmSentButtonClick(object? sender, EventArgs e)
    {
        // Both confirm actions require CanResolveDelivery on the shown detail.
        if (_detail is not { CanResolveDelivery: true } detail)
        {
            return;
        }

        if (!UserMessages.Confirm(this, "Bestätigen, dass diese E-Mail tatsächlich versendet wurde (z. B. im Postfach unter „Gesendet“ geprüft)?"))
        {
            return;
        }

        await ExecuteAsync(detail, "Versand bestätigt.",
            token => _communications.ConfirmDeliveredAsync(detail.Summary.MessageId, token)).ConfigureAwait(true);
    }

    private async void OnConfirmNotSentButtonClick(object? sender, EventArgs e)
    {
        if (_detail is not { CanResolveDelivery: true } detail)
        {
            return;
        }

        if (!UserMessages.Confirm(this, "Bestätigen, dass diese E-Mail NICHT versendet wurde? Es wird nichts automatisch erneut gesendet. Für einen neuen Versand bitte im Vorgang über „E-Mail …“ eine neue Nachricht erstellen und ausdrücklich freigeben."))
        {
            return;
        }

        await ExecuteAsync(detail, "Als nicht versendet bestätigt.",
            token => _communications.ConfirmNotDeliveredAsync(detail.Summary.MessageId, token)).ConfigureAwait(true);
    }

    /// <summary>
    /// Disposes the designer container, which holds the binding source, and then the base control.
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
    /// Builds the toolbar, grid and detail table. Row 3 of the detail table is left empty for the
    /// AI panel added in the constructor, and the last row gives the body all remaining height.
    /// Labels have UseMnemonic off, so an ampersand in message text shows literally.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        viewToolStrip = new ToolStrip();
        refreshButton = new ToolStripButton();
        syncButton = new ToolStripButton();
        cancelSyncButton = new ToolStripButton();
        syncProgressBar = new ToolStripProgressBar();
        separator1 = new ToolStripSeparator();
        filterLabel = new ToolStripLabel();
        filterComboBox = new ToolStripComboBox();
        separator2 = new ToolStripSeparator();
        assignButton = new ToolStripButton();
        unassignButton = new ToolStripButton();
        confirmSentButton = new ToolStripButton();
        confirmNotSentButton = new ToolStripButton();
        statusLabel = new ToolStripLabel();
        splitContainer = new SplitContainer();
        messagesGrid = new DataGridView();
        atColumn = new DataGridViewTextBoxColumn();
        directionColumn = new DataGridViewTextBoxColumn();
        counterpartColumn = new DataGridViewTextBoxColumn();
        subjectColumn = new DataGridViewTextBoxColumn();
        customerColumn = new DataGridViewTextBoxColumn();
        invoiceColumn = new DataGridViewTextBoxColumn();
        assignmentColumn = new DataGridViewTextBoxColumn();
        statusColumn = new DataGridViewTextBoxColumn();
        messagesBindingSource = new BindingSource(components);
        detailTable = new TableLayoutPanel();
        headerLabel = new Label();
        hintLabel = new Label();
        attachmentsLabel = new Label();
        bodyTextBox = new TextBox();
        viewToolStrip.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)splitContainer).BeginInit();
        splitContainer.Panel1.SuspendLayout();
        splitContainer.Panel2.SuspendLayout();
        splitContainer.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)messagesGrid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)messagesBindingSource).BeginInit();
        detailTable.SuspendLayout();
        SuspendLayout();

        // viewToolStrip
        viewToolStrip.GripStyle = ToolStripGripStyle.Hidden;
        viewToolStrip.Items.AddRange(new ToolStripItem[]
        {
            refreshButton, syncButton, cancelSyncButton, syncProgressBar, separator1,
            filterLabel, filterComboBox, separator2,
            assignButton, unassignButton, confirmSentButton, confirmNotSentButton, statusLabel,
        });
        viewToolStrip.Location = new Point(0, 0);
        viewToolStrip.Name = "viewToolStrip";
        viewToolStrip.Padding = new Padding(8, 2, 8, 2);
        viewToolStrip.Size = new Size(1000, 27);
        viewToolStrip.TabIndex = 0;

        refreshButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        refreshButton.Name = "refreshButton";
        refreshButton.Text = "&Aktualisieren";
        refreshButton.Click += OnRefreshButtonClick;

        syncButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        syncButton.Name = "syncButton";
        syncButton.Text = "&Postfach abrufen";
        syncButton.Click += OnSyncButtonClick;

        cancelSyncButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        cancelSyncButton.Enabled = false;
        cancelSyncButton.Name = "cancelSyncButton";
        cancelSyncButton.Text = "Abrufen a&bbrechen";
        cancelSyncButton.Click += OnCancelSyncButtonClick;

        syncProgressBar.Name = "syncProgressBar";
        syncProgressBar.Size = new Size(120, 20);
        syncProgressBar.Visible = false;

        separator1.Name = "separator1";

        filterLabel.Name = "filterLabel";
        filterLabel.Text = "Filter:";

        filterComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        filterComboBox.Name = "filterComboBox";
        filterComboBox.Size = new Size(140, 23);
        filterComboBox.SelectedIndexChanged += OnFilterChanged;

        separator2.Name = "separator2";

        assignButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        assignButton.Enabled = false;
        assignButton.Name = "assignButton";
        assignButton.Text = "&Zuordnen …";
        assignButton.Click += OnAssignButtonClick;

        unassignButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        unassignButton.Enabled = false;
        unassignButton.Name = "unassignButton";
        unassignButton.Text = "Zuordnung auf&heben";
        unassignButton.Click += OnUnassignButtonClick;

        confirmSentButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        confirmSentButton.Enabled = false;
        confirmSentButton.Name = "confirmSentButton";
        confirmSentButton.Text = "Als &versendet bestätigen";
        confirmSentButton.Click += OnConfirmSentButtonClick;

        confirmNotSentButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        confirmNotSentButton.Enabled = false;
        confirmNotSentButton.Name = "confirmNotSentButton";
        confirmNotSentButton.Text = "Als &nicht versendet bestätigen";
        confirmNotSentButton.Click += OnConfirmNotSentButtonClick;

        statusLabel.Name = "statusLabel";

        // splitContainer
        splitContainer.Dock = DockStyle.Fill;
        splitContainer.Location = new Point(0, 27);
        splitContainer.Name = "splitContainer";
        splitContainer.Orientation = Orientation.Horizontal;
        splitContainer.Panel1.Controls.Add(messagesGrid);
        splitContainer.Panel2.Controls.Add(detailTable);
        splitContainer.Size = new Size(1000, 573);
        splitContainer.SplitterDistance = 280;
        splitContainer.TabIndex = 1;

        // messagesGrid
        messagesGrid.AllowUserToAddRows = false;
        messagesGrid.AllowUserToDeleteRows = false;
        messagesGrid.AutoGenerateColumns = false;
        messagesGrid.BackgroundColor = SystemColors.Window;
        messagesGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        messagesGrid.Columns.AddRange(new DataGridViewColumn[]
        {
            atColumn, directionColumn, counterpartColumn, subjectColumn, customerColumn, invoiceColumn, assignmentColumn, statusColumn,
        });
        messagesGrid.DataSource = messagesBindingSource;
        messagesGrid.Dock = DockStyle.Fill;
        messagesGrid.MultiSelect = false;
        messagesGrid.Name = "messagesGrid";
        messagesGrid.ReadOnly = true;
        messagesGrid.RowHeadersVisible = false;
        messagesGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        messagesGrid.TabIndex = 0;

        atColumn.DataPropertyName = "At";
        atColumn.DefaultCellStyle = new DataGridViewCellStyle { Format = "g" };
        atColumn.HeaderText = "Zeit";
        atColumn.Name = "atColumn";
        atColumn.Width = 120;

        directionColumn.DataPropertyName = "Direction";
        directionColumn.HeaderText = "Richtung";
        directionColumn.Name = "directionColumn";
        directionColumn.Width = 80;

        counterpartColumn.DataPropertyName = "Counterpart";
        counterpartColumn.HeaderText = "Absender/Empfänger";
        counterpartColumn.Name = "counterpartColumn";
        counterpartColumn.Width = 200;

        subjectColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        subjectColumn.DataPropertyName = "Subject";
        subjectColumn.HeaderText = "Betreff";
        subjectColumn.MinimumWidth = 150;
        subjectColumn.Name = "subjectColumn";

        customerColumn.DataPropertyName = "Customer";
        customerColumn.HeaderText = "Kunde";
        customerColumn.Name = "customerColumn";
        customerColumn.Width = 160;

        invoiceColumn.DataPropertyName = "Invoice";
        invoiceColumn.HeaderText = "Rechnung";
        invoiceColumn.Name = "invoiceColumn";
        invoiceColumn.Width = 110;

        assignmentColumn.DataPropertyName = "Assignment";
        assignmentColumn.HeaderText = "Zuordnung";
        assignmentColumn.Name = "assignmentColumn";
        assignmentColumn.Width = 100;

        statusColumn.DataPropertyName = "Status";
        statusColumn.HeaderText = "Status";
        statusColumn.Name = "statusColumn";
        statusColumn.Width = 160;

        messagesBindingSource.CurrentChanged += OnCurrentMessageChanged;

        // detailTable
        detailTable.ColumnCount = 1;
        detailTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        detailTable.Controls.Add(headerLabel, 0, 0);
        detailTable.Controls.Add(hintLabel, 0, 1);
        detailTable.Controls.Add(attachmentsLabel, 0, 2);
        detailTable.Controls.Add(bodyTextBox, 0, 4);
        detailTable.Dock = DockStyle.Fill;
        detailTable.Name = "detailTable";
        detailTable.Padding = new Padding(8);
        detailTable.RowCount = 5;
        detailTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        detailTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        detailTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        detailTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        detailTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        detailTable.TabIndex = 0;

        headerLabel.AutoSize = true;
        headerLabel.Name = "headerLabel";
        headerLabel.UseMnemonic = false;

        hintLabel.AutoSize = true;
        hintLabel.Name = "hintLabel";
        hintLabel.UseMnemonic = false;

        attachmentsLabel.AutoSize = true;
        attachmentsLabel.Name = "attachmentsLabel";
        attachmentsLabel.UseMnemonic = false;

        bodyTextBox.BackColor = SystemColors.Window;
        bodyTextBox.Dock = DockStyle.Fill;
        bodyTextBox.Multiline = true;
        bodyTextBox.Name = "bodyTextBox";
        bodyTextBox.ReadOnly = true;
        bodyTextBox.ScrollBars = ScrollBars.Vertical;
        bodyTextBox.TabIndex = 1;

        // CommunicationsView
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(splitContainer);
        Controls.Add(viewToolStrip);
        Name = "CommunicationsView";
        Size = new Size(1000, 600);

        viewToolStrip.ResumeLayout(false);
        viewToolStrip.PerformLayout();
        splitContainer.Panel1.ResumeLayout(false);
        splitContainer.Panel2.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)splitContainer).EndInit();
        splitContainer.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)messagesGrid).EndInit();
        ((System.ComponentModel.ISupportInitialize)messagesBindingSource).EndInit();
        detailTable.ResumeLayout(false);
        detailTable.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// These fields are null until InitializeComponent assigns them in the constructor.
    /// </summary>
    private ToolStrip viewToolStrip = null!;
    private ToolStripButton refreshButton = null!;
    private ToolStripButton syncButton = null!;
    private ToolStripButton cancelSyncButton = null!;
    private ToolStripProgressBar syncProgressBar = null!;
    private ToolStripSeparator separator1 = null!;
    private ToolStripLabel filterLabel = null!;
    private ToolStripComboBox filterComboBox = null!;
    private ToolStripSeparator separator2 = null!;
    private ToolStripButton assignButton = null!;
    private ToolStripButton unassignButton = null!;
    private ToolStripButton confirmSentButton = null!;
    private ToolStripButton confirmNotSentButton = null!;
    private ToolStripLabel statusLabel = null!;
    private SplitContainer splitContainer = null!;
    private DataGridView messagesGrid = null!;
    private DataGridViewTextBoxColumn atColumn = null!;
    private DataGridViewTextBoxColumn directionColumn = null!;
    private DataGridViewTextBoxColumn counterpartColumn = null!;
    private DataGridViewTextBoxColumn subjectColumn = null!;
    private DataGridViewTextBoxColumn customerColumn = null!;
    private DataGridViewTextBoxColumn invoiceColumn = null!;
    private DataGridViewTextBoxColumn assignmentColumn = null!;
    private DataGridViewTextBoxColumn statusColumn = null!;
    private BindingSource messagesBindingSource = null!;
    private TableLayoutPanel detailTable = null!;
    private Label headerLabel = null!;
    private Label hintLabel = null!;
    private Label attachmentsLabel = null!;
    private TextBox bodyTextBox = null!;

    /// <summary>
    /// Owns the binding source and is disposed in Dispose.
    /// </summary>
    private System.ComponentModel.IContainer components = null!;

    /// <summary>
    /// The combo box shows each item's ToString, so this record supplies the display text while
    /// keeping the enum value.
    /// </summary>
    private sealed record FilterChoice(CommunicationFilter Filter)
    {
        public override string ToString() => DisplayTexts.For(Filter);
    }
}
