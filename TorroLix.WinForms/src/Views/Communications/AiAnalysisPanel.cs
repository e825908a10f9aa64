/*
 * Hosts the AI part of the communications tab for one selected message: it loads the message's AI
 * panel state and any open review proposal, shows status, result and proposal texts, and lets the
 * user request an analysis, a reply draft or a decision on the proposal. ShowMessageAsync is the
 * entry point; it cancels earlier work, loads both states off the UI thread and calls Render,
 * which rebuilds every label. Analysis, draft and decisions share the single _operation slot, so
 * only one of them runs at a time. Each reloads or renders afterwards so the display matches
 * stored data. All tokens are linked to _lifetime, which ends when the handle is finally
 * destroyed.
 */
using System.Drawing;
using Microsoft.Extensions.Logging;
using TorroLix.Application.Ai;
using TorroLix.Application.Common;
using TorroLix.Application.Common.Persistence;
using TorroLix.Application.Communications;
using TorroLix.Application.Receivables;
using TorroLix.Domain.Ai;
using TorroLix.Domain.Common;
using TorroLix.WinForms.Common;
using TorroLix.WinForms.Theming;
using TorroLix.WinForms.Views.Receivables;

namespace TorroLix.WinForms.Views.Communications;

/// <summary>
/// AI-Bedienfläche des Kommunikations-Tabs: Anzeige des aktuellen Standes,
/// Analyse/Entwurf anfordern und offene Vorschläge prüfen. Jede Aktion läuft mit
/// eigenem Cancel und loggt Exceptions. Ein erstellter Antwortentwurf wird im
/// E-Mail-Dialog zur Prüfung geöffnet.
/// </summary>
internal sealed partial class AiAnalysisPanel : UserControl
{
    /// <summary>
    /// Service that loads the panel state and runs the classification; ShowMessageAsync and
    /// ClassifyAsync both go through it.
    /// </summary>
    private readonly CommunicationClassificationService _classification;
    private readonly AiReplyDraftService _drafts;
    private readonly AiReviewService _reviews;
    private readonly OutboundMailService _outbound;
    private readonly ILogger<AiAnalysisPanel> _logger;
    /// <summary>
    /// Root of every linked token source here; it is cancelled only in OnHandleDestroyed, and catch
    /// filters test it to tell panel teardown from a user cancel.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>
    /// The message currently shown; async methods compare it with the ID they started with to drop
    /// results for a message the user has since left.
    /// </summary>
    private Guid? _messageId;
    private string? _caseCaption;
    private AiPanelState? _state;
    private AiReviewProposal? _review;
    /// <summary>
    /// Holds the running user action (analysis, draft or decision); Busy is derived from it and
    /// every action's finally resets it to null.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Separate from _operation so a background reload never makes the panel Busy and cannot be
    /// cancelled with the Cancel button.
    /// </summary>
    private CancellationTokenSource? _load;

    /// <summary>
    /// UseMnemonic is off on the labels so an ampersand in provider, invoice or reason texts shows
    /// literally instead of becoming an access key.
    /// </summary>
    private readonly Label _titleLabel = new()
    {
        AutoSize = true,
        Font = new Font(DefaultFont, FontStyle.Bold),
        Margin = new Padding(0, 0, 0, 2),
        UseMnemonic = false,
    };
    /// <summary>
    /// A MaximumSize height of 0 leaves height unbounded, so the auto-sized text wraps at 900
    /// pixels and grows downward.
    /// </summary>
    private readonly Label _stateLabel = new()
    {
        AutoSize = true,
        MaximumSize = new Size(900, 0),
        Margin = new Padding(0, 0, 0, 2),
        UseMnemonic = false,
    };
    private readonly Label _resultLabel = new()
    {
        AutoSize = true,
        MaximumSize = new Size(900, 0),
        Margin = new Padding(0, 0, 0, 4),
        UseMnemonic = false,
    };
    /// <summary>
    /// The ampersands in button texts mark Alt access keys, such as Alt+A for this button.
    /// </summary>
    private readonly Button _analyzeButton = new()
    {
        AutoSize = true,
        MinimumSize = new Size(110, 28),
        Text = "&Analysieren",
    };
    private readonly Button _reanalyzeButton = new()
    {
        AutoSize = true,
        MinimumSize = new Size(120, 28),
        Text = "Neu anal&ysieren",
    };
    private readonly Button _draftButton = new()
    {
        AutoSize = true,
        MinimumSize = new Size(170, 28),
        Text = "Antwort&entwurf erstellen",
    };
    /// <summary>
    /// Disabled at start because no operation is running; the click cancels only _operation.
    /// </summary>
    private readonly Button _cancelButton = new()
    {
        AutoSize = true,
        MinimumSize = new Size(100, 28),
        Text = "Abbre&chen",
        Enabled = false,
    };
    private readonly Label _reviewLabel = new()
    {
        AutoSize = true,
        MaximumSize = new Size(900, 0),
        Margin = new Padding(0, 6, 0, 2),
        UseMnemonic = false,
    };
    /// <summary>
    /// Created without text; ApplyText and ApplyRole map the proposed action to a caption and
    /// style, and ApplyText gives null for actions with no apply step.
    /// </summary>
    private readonly Button _applyButton = new()
    {
        AutoSize = true,
        MinimumSize = new Size(170, 28),
        Visible = false,
    };
    private readonly Button _acknowledgeButton = new()
    {
        AutoSize = true,
        MinimumSize = new Size(150, 28),
        Text = "Als &geprüft vermerken",
        Visible = false,
    };
    private readonly Button _rejectButton = new()
    {
        AutoSize = true,
        MinimumSize = new Size(130, 28),
        Text = "Analyse a&blehnen",
        Visible = false,
    };

    /// <summary>
    /// Hinweis bei der Zahlungsprüfung: Die Aussage des Kunden ist nicht abgeglichen,
    /// die Prüfung erfasst keine Zahlung.
    /// </summary>
    private const string AlreadyPaidHint =
        "Die Aussage des Kunden wurde nicht mit Buchhaltungsdaten abgeglichen.";

    /// <summary>
    /// Validates all dependencies, builds a six-row single-column layout (title, status, result,
    /// action buttons, review text, decision buttons), wires the buttons and starts in the empty
    /// state.
    /// </summary>
    public AiAnalysisPanel(
        CommunicationClassificationService classification,
        AiReplyDraftService drafts,
        AiReviewService reviews,
        OutboundMailService outbound,
        ILogger<AiAnalysisPanel> logger)
    {
        ArgumentNullException.ThrowIfNull(classification);
        ArgumentNullException.ThrowIfNull(drafts);
        ArgumentNullException.ThrowIfNull(reviews);
        ArgumentNullException.ThrowIfNull(outbound);
        ArgumentNullException.ThrowIfNull(logger);
        _classification = classification;
        _drafts = drafts;
        _reviews = reviews;
        _outbound = outbound;
        _logger = logger;

        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Dock = DockStyle.Fill;
        Margin = new Padding(0, 4, 0, 6);

        // The flow panels wrap, so the buttons move onto a new line when the panel is narrow
        // instead of being clipped.
        FlowLayoutPanel actions = new() { AutoSize = true, WrapContents = true, Margin = new Padding(0) };
        actions.Controls.AddRange([_analyzeButton, _reanalyzeButton, _draftButton, _cancelButton]);
        FlowLayoutPanel decisions = new() { AutoSize = true, WrapContents = true, Margin = new Padding(0) };
        decisions.Controls.AddRange([_applyButton, _acknowledgeButton, _rejectButton]);
        TableLayoutPanel root = new()
        {
            AutoSize = true,
            ColumnCount = 1,
            Dock = DockStyle.Fill,
            RowCount = 6,
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // Every row is auto-sized, so rows with empty labels or hidden buttons collapse.
        for (int i = 0; i < 6; i++)
        {
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }
        root.Controls.Add(_titleLabel, 0, 0);
        root.Controls.Add(_stateLabel, 0, 1);
        root.Controls.Add(_resultLabel, 0, 2);
        root.Controls.Add(actions, 0, 3);
        root.Controls.Add(_reviewLabel, 0, 4);
        root.Controls.Add(decisions, 0, 5);
        Controls.Add(root);

        UiStyler.ApplyButton(_analyzeButton, ButtonRole.Primary);
        UiStyler.ApplyButton(_reanalyzeButton, ButtonRole.Secondary);
        UiStyler.ApplyButton(_draftButton, ButtonRole.Primary);
        UiStyler.ApplyButton(_cancelButton, ButtonRole.Secondary);
        UiStyler.ApplyButton(_applyButton, ButtonRole.Primary);
        UiStyler.ApplyButton(_acknowledgeButton, ButtonRole.Secondary);
        UiStyler.ApplyButton(_rejectButton, ButtonRole.Secondary);
        // The handlers discard the returned task, so the click returns at once and the async
        // method goes on in the background on the UI context.
        _analyzeButton.Click += (_, _) => _ = ClassifyAsync(force: false);
        _reanalyzeButton.Click += (_, _) => _ = ClassifyAsync(force: true);
        _draftButton.Click += (_, _) => _ = CreateDraftAsync();
        // Cancels the token the running action passed to its service call; that action's
        // OperationCanceledException handler then shows the abort note.
        _cancelButton.Click += (_, _) => _operation?.Cancel();
        _applyButton.Click += (_, _) => _ = ApplyAsync();
        _acknowledgeButton.Click += (_, _) => _ = AcknowledgeAsync();
        _rejectButton.Click += (_, _) => _ = RejectAsync();
        ShowNone();
    }

    /// <summary>
    /// Wird gefeuert, wenn im E-Mail-Dialog für den erzeugten Antwortentwurf ein
    /// Versand versucht wurde.
    /// </summary>
    public event EventHandler? SendAttempted;

    /// <summary>Zu einem AI-Vorschlag wurde eine Entscheidung getroffen; Argument ist die Nachrichten-ID.</summary>
    public event EventHandler<Guid>? ReviewDecided;

    /// <summary>
    /// True while an analysis, draft or decision runs; a reload alone does not set it.
    /// </summary>
    private bool Busy => _operation is not null;

    /// <summary>
    /// Switches the panel to a message (or to nothing when messageId is null) and loads its AI
    /// state. Earlier loads and actions are cancelled first. A result is applied only if its load
    /// was not cancelled and the message is still the one shown, so fast switching cannot show
    /// another message's data. A cancelled action keeps Busy true until its own finally clears
    /// _operation.
    /// </summary>
    public async Task ShowMessageAsync(Guid? messageId, string? caseCaption)
    {
        _operation?.Cancel();
        _load?.Cancel();
        _messageId = messageId;
        _caseCaption = caseCaption;
        _state = null;
        _review = null;
        // A null ID only resets the labels; no services are called.
        if (messageId is not { } id)
        {
            ShowNone();
            return;
        }

        using CancellationTokenSource load = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // Stores the local source so a later call can cancel it; the using block disposes it when
        // this method returns.
        _load = load;
        SetState("Status: wird geladen …", StatusRole.Information);
        _resultLabel.Text = string.Empty;
        UpdateButtons();
        try
        {
            (AiPanelState panel, AiReviewProposal? review) = await Task
                .Run(async () =>
                {
                    // The panel state and the review proposal are fetched one after the other
                    // inside one Task.Run, so the UI thread only waits on the combined tuple.
                    AiPanelState panelState = await _classification
                        .GetPanelAsync(id, load.Token)
                        .ConfigureAwait(false);
                    AiReviewProposal? reviewState = await _reviews
                        .GetAsync(id, load.Token)
                        .ConfigureAwait(false);
                    return (panelState, reviewState);
                }, load.Token)
                .ConfigureAwait(true);
            // Both checks are needed: a superseded load might complete before it notices the
            // token, and _messageId may have changed in the meantime.
            if (!load.IsCancellationRequested && _messageId == id)
            {
                _state = panel;
                _review = review;
                Render();
            }
        }
        catch (OperationCanceledException) when (load.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Only errors other than a cancellation of this load reach here; a cancelled load ends
            // silently, because a newer call or teardown owns the display.
            _logger.LogError(ex, "AI-Stand der Nachricht konnte nicht geladen werden.");
            SetState("Status: AI-Stand konnte nicht geladen werden.", StatusRole.Error);
        }
        finally
        {
            // A newer call may already have replaced _load with its own source; this check keeps
            // an older load from clearing it.
            if (ReferenceEquals(_load, load))
            {
                _load = null;
            }
            UpdateButtons();
        }
    }

    /// <summary>
    /// Handle recreation (for example after certain style changes) also raises this event; the
    /// RecreatingHandle check keeps it from cancelling work while the control lives on.
    /// </summary>
    protected override void OnHandleDestroyed(EventArgs e)
    {
        if (!RecreatingHandle)
        {
            _lifetime.Cancel();
            _operation?.Cancel();
            _load?.Cancel();
        }
        base.OnHandleDestroyed(e);
    }

    /// <summary>
    /// Precedence is: no analysis, then stale, then invalid provider output, then the review flag;
    /// a stale analysis therefore shows "Veraltet" even if its output was invalid.
    /// </summary>
    private static string StatusText(AiAnalysisView? latest) => latest is null
        ? "Nicht analysiert"
        : latest.IsStale
            ? "Veraltet – Nachricht, Vorgang, Datum oder AI-Anbieter/Modell haben sich seit der Analyse geändert; bitte neu analysieren"
            : latest.Outcome == AiAnalysisOutcome.InvalidOutput
                ? "Review erforderlich – die Antwort des Anbieters war ungültig"
                : latest.RequiresHumanReview ? "Review erforderlich" : "Analysiert";

    /// <summary>
    /// Builds the multi-line result text; invalid output returns early with a single notice, so
    /// intent, confidence and reason are shown only for usable output.
    /// </summary>
    private static string ResultText(AiAnalysisView analysis)
    {
        if (analysis.Outcome == AiAnalysisOutcome.InvalidOutput)
        {
            return $"Keine verwertbare AI-Antwort ({DisplayTexts.For(analysis.ProviderType)}, "
                + $"{DisplayTexts.FormatLocal(analysis.CreatedAtUtc)}). "
                + "Die Antwort wurde verworfen; „Analysieren“ fragt erneut an. Es wurden keine Daten geändert.";
        }
        List<string> lines = [
            $"Absicht: {DisplayTexts.For(analysis.Intent)} · "
                + $"Sicherheit: {DisplayTexts.Percent(analysis.Confidence)}"
                + (analysis.RequiresHumanReview ? " · Review erforderlich" : string.Empty),
        ];
        // Payment date and invoice reference lines appear only when the analysis recognized them.
        if (analysis.PaymentPromiseDate is { } promise)
        {
            lines.Add("Genanntes Zahlungsdatum: " + DisplayTexts.FormatDate(promise)
                + " (von der AI erkannt – wird nie automatisch erfasst)");
        }
        if (analysis.InvoiceReference is { } reference)
        {
            lines.Add("Genannte Rechnungsreferenz: " + reference);
        }
        lines.Add("Begründung: " + analysis.ReasonShort);
        lines.Add(string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            "AI-Analyse vom {0} über {1} – nur ein Hinweis; die Analyse selbst ändert keine Daten.",
            DisplayTexts.FormatLocal(analysis.CreatedAtUtc),
            DisplayTexts.For(analysis.ProviderType)));
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Builds the proposal text. After the header and optional case facts, at most one of the
    /// decision, superseded or block-reason lines is added, checked in that order.
    /// </summary>
    private static string ReviewText(AiReviewProposal review)
    {
        List<string> lines = [
            "AI-Vorschlag – bitte prüfen: "
                + DisplayTexts.For(review.ProposedAction)
                + " · Prüfstatus: " + DisplayTexts.For(review.Status),
        ];
        AiReviewCaseFacts? context = review.Case;
        if (context is not null)
        {
            lines.Add(string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                "Vorgang: Rechnung {0} · offen {1:N2} {2} · {3}",
                context.InvoiceNumber,
                context.OpenAmount,
                context.Currency,
                DisplayTexts.For(context.Status)));
        }
        // For payment verification the text repeats that nothing was matched against accounting
        // and where a payment is really recorded.
        if (review.ProposedAction == AiReviewAction.ProposePaymentVerification)
        {
            lines.Add(
                "Die Aussage des Kunden wurde nicht mit Buchhaltungsdaten abgeglichen. "
                + "Eine Zahlung wird ausschließlich über „Als bezahlt erfassen“ in „Forderungen“ erfasst.");
        }
        if (review.Decision is { } decision)
        {
            lines.Add($"Entscheidung des Benutzers ({DisplayTexts.FormatLocal(decision.DecidedAtUtc)}): "
                + DecisionText(review.ProposedAction, decision));
            // Shown only after a decision, when the analysis no longer matches the current state;
            // the decision itself stays valid.
            if (!review.IsAnalysisCurrent)
            {
                lines.Add("Der Vorgang bzw. Stand hat sich seit der Analyse geändert (z. B. durch "
                    + "diese Entscheidung). Die Entscheidung bleibt gültig; für eine neue "
                    + "Einschätzung „Neu analysieren“.");
            }
        }
        else if (review.Status == AiReviewStatus.Superseded)
        {
            lines.Add("Die Analyse passt nicht mehr zum aktuellen Stand und kann nicht übernommen werden. Bitte „Neu analysieren“.");
        }
        else if (review.BlockReason is { } block)
        {
            lines.Add("Übernahme nicht möglich: " + block);
        }
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Arms are tried in order: accepted with a recorded promise or dispute, then rejected;
    /// everything else, including an accepted decision with another applied action, falls to the
    /// text chosen by the proposed action.
    /// </summary>
    private static string DecisionText(AiReviewAction proposed, AiReviewDecisionView decision) =>
        decision.Decision switch
        {
            AiReviewDecisionType.Accepted when decision.AppliedAction == AiAppliedAction.PaymentPromiseRecorded
                => "übernommen – Zahlungsversprechen bis "
                   + DisplayTexts.FormatDate(decision.ConfirmedPaymentDate)
                   + " erfasst (vom Benutzer bestätigtes Datum).",
            AiReviewDecisionType.Accepted when decision.AppliedAction == AiAppliedAction.DisputeRecorded
                => "übernommen – Streitfall mit bestätigter Begründung erfasst.",
            AiReviewDecisionType.Rejected => "Analyse abgelehnt – keine Vorgangsaktion ausgeführt.",
            _ when proposed == AiReviewAction.ProposePaymentVerification
                => "Hinweis geprüft – keine Zahlung erfasst, Vorgang unverändert.",
            _ => "Hinweis geprüft – keine Vorgangsaktion ausgeführt.",
        };

    private static ButtonRole ApplyRole(AiReviewAction action) =>
        action == AiReviewAction.ProposePaymentPromise
            ? ButtonRole.Success
            : ButtonRole.Primary;

    private static string? ApplyText(AiReviewAction action) => action switch
    {
        AiReviewAction.ProposePaymentPromise => "Zahlungsversprechen &übernehmen …",
        AiReviewAction.ProposeDispute => "Als &Streitfall erfassen …",
        AiReviewAction.ProposePaymentVerification => "&Zahlung prüfen …",
        _ => null,
    };

    /// <summary>
    /// Turns a non-success run status into a note. NotAllowed and Outdated prefer the service's
    /// message, ProviderError names the call status or "unbekannt", and an unlisted status yields
    /// an empty string.
    /// </summary>
    private static string RunText(AiRunStatus status, AiCallStatus? providerStatus, string? message) => status switch
    {
        AiRunStatus.Disabled => "Diese AI-Funktion ist in den Einstellungen deaktiviert.",
        AiRunStatus.NotConfigured => "AI ist nicht eingerichtet (Einstellungen).",
        AiRunStatus.MissingKey => "Für den aktiven Anbieter ist kein API-Key hinterlegt (Einstellungen).",
        AiRunStatus.NotAllowed => message ?? "Für diese Nachricht nicht möglich.",
        AiRunStatus.AlreadyRunning => "Für diese Nachricht läuft bereits eine AI-Anfrage.",
        AiRunStatus.ProviderError => "Providerfehler: "
            + (providerStatus is { } callStatus ? DisplayTexts.For(callStatus) : "unbekannt")
            + ". Es wurde nichts gespeichert.",
        AiRunStatus.Outdated => message ?? "Der Vorgang hat sich geändert. Bitte neu laden.",
        _ => string.Empty,
    };

    /// <summary>
    /// Resets every label to the empty state and updates the buttons, used at construction and when
    /// no message is selected.
    /// </summary>
    private void ShowNone()
    {
        _titleLabel.Text = "AI-Analyse";
        SetState("Status: –", StatusRole.Neutral);
        _resultLabel.Text = string.Empty;
        UiStyler.ShowStatus(_reviewLabel, StatusRole.Neutral, null);
        UpdateButtons();
    }

    private void SetState(string text, StatusRole role) => UiStyler.ShowStatus(_stateLabel, role, text);

    /// <summary>
    /// Rebuilds title, status, result and review labels from _state and _review, with an optional
    /// note after the status. The status role is whichever of the analysis role and the note role
    /// has the larger underlying enum value, so a neutral note never lowers a warning from the
    /// analysis.
    /// </summary>
    private void Render(string? note = null, StatusRole noteRole = StatusRole.Neutral)
    {
        AiPanelState? state = _state;
        // The title names the active provider and says that subject and body are sent to it; with
        // no provider it is just "AI-Analyse".
        _titleLabel.Text = "AI-Analyse" + (state?.ActiveProvider is { } provider
            ? $" (Anbieter: {DisplayTexts.For(provider)} – bei Analyse bzw. Entwurf werden "
                + $"Betreff und Text dieser Nachricht an {DisplayTexts.For(provider)} übermittelt)"
            : string.Empty);
        // A stale analysis that already has a user decision gets a milder text that points to the
        // decision instead of asking for a new analysis.
        string text = "Status: "
            + (state?.Latest is { IsStale: true } && _review?.Decision is not null
                ? "Analyse zum früheren Stand – der Vorgang hat sich seitdem geändert (Entscheidung siehe unten)"
                : StatusText(state?.Latest));
        if (state?.UnavailableReason is { } unavailable)
        {
            // Converts bare line feeds in the service's reason to Environment.NewLine so the label
            // breaks lines the same way as the other texts.
            text += Environment.NewLine + unavailable.Replace("\n", Environment.NewLine, StringComparison.Ordinal);
        }
        if (note is not null)
        {
            text += Environment.NewLine + note;
        }
        StatusRole stateRole = (StatusRole)Math.Max(
            (int)StatusRoles.ForAnalysis(state?.Latest),
            (int)(note is null ? StatusRole.Neutral : noteRole));
        SetState(text, stateRole);
        _resultLabel.Text = state?.Latest is { } analysis ? ResultText(analysis) : string.Empty;
        if (_review is { } review)
        {
            UiStyler.ShowStatus(_reviewLabel, StatusRoles.For(review.Status), ReviewText(review));
        }
        else
        {
            UiStyler.ShowStatus(_reviewLabel, StatusRole.Neutral, null);
        }
        UpdateButtons();
    }

    /// <summary>
    /// Runs or reruns the classification for the current message; force=true is passed to the
    /// service for "Neu analysieren". Nothing starts while Busy, without a message or without an
    /// active provider. After the call the state is reloaded, and only then is the note rendered,
    /// because the reload's own Render would otherwise replace it.
    /// </summary>
    private async Task ClassifyAsync(bool force)
    {
        if (Busy || _messageId is not { } id || _state?.ActiveProvider is not { } provider)
        {
            return;
        }

        using CancellationTokenSource operation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _operation = operation;
        SetState($"Status: Analyse läuft ({DisplayTexts.For(provider)}) …", StatusRole.Information);
        UpdateButtons();
        string? note;
        StatusRole noteRole = StatusRole.Neutral;
        try
        {
            AiClassificationResult result = await Task.Run(
                    () => _classification.ClassifyAsync(id, force, operation.Token),
                    operation.Token)
                .ConfigureAwait(true);
            noteRole = StatusRoles.For(result.Status);
            // Completed needs no note because the reload shows the new result; Reused explains
            // that no new call was made.
            note = result.Status switch
            {
                AiRunStatus.Completed => null,
                AiRunStatus.Reused => "Unverändert seit der letzten Analyse – vorhandenes Ergebnis angezeigt "
                    + "(kein erneuter Aufruf). Für einen neuen Aufruf „Neu analysieren“ wählen.",
                _ => RunText(result.Status, result.ProviderStatus, null),
            };
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // The panel is being torn down, so no label is touched and no reload follows.
            return;
        }
        catch (OperationCanceledException)
        {
            note = "Analyse abgebrochen. Es wurde nichts gespeichert.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AI-Analyse fehlgeschlagen.");
            note = "Die AI-Analyse konnte nicht ausgeführt werden. Es wurde nichts gespeichert.";
            noteRole = StatusRole.Error;
        }
        finally
        {
            // Cleared before the reload, so ShowMessageAsync and UpdateButtons no longer see the
            // panel as Busy.
            _operation = null;
        }

        // If the user moved to another message meanwhile, that message's load already owns the
        // display and nothing here is shown.
        if (_messageId == id)
        {
            await ShowMessageAsync(id, _caseCaption).ConfigureAwait(true);
            if (note is not null)
            {
                Render(note, noteRole);
            }
        }
    }

    /// <summary>
    /// Requests a reply draft with the same guards as ClassifyAsync. Unlike ClassifyAsync it does
    /// not reload; Render restores the status from the existing state plus any note. Only a
    /// completed result with a draft, for a message still shown, opens the compose dialog modally.
    /// </summary>
    private async Task CreateDraftAsync()
    {
        if (Busy || _messageId is not { } id || _state?.ActiveProvider is not { } provider)
        {
            return;
        }

        using CancellationTokenSource operation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _operation = operation;
        SetState($"Status: Antwortentwurf wird erstellt ({DisplayTexts.For(provider)}) …", StatusRole.Information);
        UpdateButtons();
        AiDraftResult? result = null;
        string? note = null;
        StatusRole noteRole = StatusRole.Neutral;
        try
        {
            // Only non-completed statuses produce a note; a completed result leaves note null so
            // Render shows the plain status.
            result = await Task.Run(() => _drafts.CreateAsync(id, operation.Token), operation.Token)
                .ConfigureAwait(true);
            if (result.Status != AiRunStatus.Completed)
            {
                note = RunText(result.Status, result.ProviderStatus, result.Message);
                noteRole = StatusRoles.For(result.Status);
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (OperationCanceledException)
        {
            note = "Entwurf abgebrochen. Es wurde nichts gespeichert.";
        }
        catch (Exception ex) when (ex is DomainRuleViolationException or EntityNotFoundException)
        {
            note = ex.Message;
            noteRole = StatusRole.Warning;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AI-Antwortentwurf fehlgeschlagen.");
            note = "Der Antwortentwurf konnte nicht erstellt werden. Es wurde nichts gespeichert.";
            noteRole = StatusRole.Error;
        }
        finally
        {
            _operation = null;
        }

        Render(note, noteRole);
        if (result is { Status: AiRunStatus.Completed, Draft: { } draft }
            && _messageId == id)
        {
            // Der Benutzer prüft den Entwurf im Dialog – nichts wird automatisch versendet.
            using ComposeMailDialog dialog = new(_outbound, _logger, draft, _caseCaption ?? "Vorgang");
            dialog.ShowDialog(FindForm());
            // The dialog reports whether sending was tried; that is passed on so the host can
            // refresh after a possible send.
            if (dialog.SendAttempted)
            {
                SendAttempted?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Builds the shared dialog header for ApplyAsync: the optional invoice line, recognized intent
    /// with confidence, and the AI's short reason.
    /// </summary>
    private static string Intro(AiReviewProposal review, AiReviewCaseFacts? facts)
    {
        List<string> lines = ["AI-Vorschlag – bitte prüfen."];
        if (facts is not null)
        {
            lines.Add(string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                "Rechnung {0} · offen {1:N2} {2}",
                facts.InvoiceNumber,
                facts.OpenAmount,
                facts.Currency));
        }
        lines.Add(string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            "Erkannte Absicht: {0} · AI-Sicherheit {1} (die Sicherheit löst nie eine Aktion aus)",
            DisplayTexts.For(review.Intent),
            DisplayTexts.Percent(review.Confidence)));
        lines.Add("Begründung der AI: " + review.ReasonShort);
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Carries out the proposed action after a confirming dialog, only when the proposal allows a
    /// decision. Promise and dispute need loaded case facts; with no facts nothing happens. Payment
    /// verification only records an acknowledgement. A cancelled dialog returns without any service
    /// call.
    /// </summary>
    private async Task ApplyAsync()
    {
        if (Busy || _messageId is not { } id || _review is not { CanDecide: true } review)
        {
            return;
        }

        if (review.ProposedAction == AiReviewAction.ProposePaymentPromise
            && review.Case is { } promised)
        {
            DateOnly today = DateOnly.FromDateTime(DateTime.Today);
            // An AI date before today is dropped, so the dialog falls back to today's date; an AI
            // date of today or later becomes the default.
            DateOnly? suggestion = review.PaymentPromiseDate is { } parsed && parsed >= today
                ? parsed
                : null;
            string detail = suggestion is { } date
                ? "Von der AI erkanntes Datum: " + DisplayTexts.FormatDate(date)
                    + " – bitte mit der Kundennachricht abgleichen und bei Bedarf korrigieren. "
                    + "Erfasst wird ausschließlich das hier bestätigte Datum."
                : "Die AI hat kein verwendbares Datum erkannt – bitte das zugesagte Datum "
                    + "aus der Kundennachricht eintragen.";
            CaseActionInput? input = CaseActionDialog.Ask(this, new CaseActionDialogOptions(
                "Zahlungsversprechen übernehmen",
                Intro(review, review.Case) + Environment.NewLine + detail)
            {
                DateCaption = "Zahlung zugesagt bis *",
                MinDate = today,
                DefaultDate = suggestion ?? today,
                ConfirmText = "Kundennachricht geprüft – Zahlungsversprechen erfassen.",
                OkText = "Zahlungsversprechen erfassen",
                OkRole = ButtonRole.Success,
            });
            // Null input means the user cancelled; only the date the user confirmed is passed on,
            // not the AI's date.
            if (input?.Date is not { } confirmed)
            {
                return;
            }
            // The case ID and Version read when the proposal was loaded go along with the
            // confirmed date; a changed case surfaces in DecideAsync as one of its caught
            // exceptions.
            await DecideAsync(id, token => _reviews.AcceptPaymentPromiseAsync(
                    id,
                    review.AiAnalysisId,
                    promised.ReceivableCaseId,
                    promised.Version,
                    confirmed,
                    token))
                .ConfigureAwait(true);
        }
        else if (review.ProposedAction == AiReviewAction.ProposeDispute
                 && review.Case is { } disputed)
        {
            CaseActionInput? input = CaseActionDialog.Ask(this, new CaseActionDialogOptions(
                "Als Streitfall erfassen",
                Intro(review, review.Case) + Environment.NewLine
                + "Der Vorgang wird pausiert; es wird keine Zahlungserinnerung vorgeschlagen. "
                + "Die Begründung ist mit der AI-Begründung vorbelegt – nur ein Vorschlag, "
                + "bitte prüfen bzw. eigene Begründung eingeben.")
            {
                TextCaption = "Begründung *",
                TextRequired = true,
                DefaultText = review.ReasonShort,
                ConfirmText = "Kundennachricht geprüft – Streitfall erfassen.",
                OkText = "Streitfall erfassen",
            });
            // The dispute reason starts as the AI reason, but the text the user confirmed in the
            // dialog is what is sent.
            if (input?.Text is not { } description)
            {
                return;
            }
            await DecideAsync(id, token => _reviews.AcceptDisputeAsync(
                    id,
                    review.AiAnalysisId,
                    disputed.ReceivableCaseId,
                    disputed.Version,
                    description,
                    token))
                .ConfigureAwait(true);
        }
        else if (review.ProposedAction == AiReviewAction.ProposePaymentVerification
                 && CaseActionDialog.Ask(this, new CaseActionDialogOptions(
                         "Zahlung prüfen",
                         $"{Intro(review, review.Case)}{Environment.NewLine}"
                         + $"Der Kunde gibt an, bereits bezahlt zu haben. {AlreadyPaidHint}{Environment.NewLine}"
                         + "Bitte den Zahlungseingang in der Buchhaltung bzw. auf dem Konto prüfen. "
                         + "Dieser Schritt erfasst keine Zahlung und ändert den Vorgang nicht; eine "
                         + "bestätigte Zahlung wird ausschließlich über „Als bezahlt erfassen“ in "
                         + "„Forderungen“ erfasst.")
                     {
                         ConfirmText = "Verstanden – keine Zahlung erfassen, nur als geprüft vermerken.",
                         OkText = "Als geprüft vermerken",
                     }) is not null)
        {
            await DecideAsync(id, token => _reviews.AcknowledgeAsync(id, review.AiAnalysisId, token))
                .ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Marks the proposal as reviewed after a yes/no confirmation, for any action whose proposal
    /// allows a decision.
    /// </summary>
    private async Task AcknowledgeAsync()
    {
        if (Busy || _messageId is not { } id || _review is not { CanDecide: true } review)
        {
            return;
        }

        if (UserMessages.Confirm(
            this,
            $"Den AI-Vorschlag „{DisplayTexts.For(review.ProposedAction)}“ als geprüft vermerken?{Environment.NewLine}"
            + "Es wird keine Vorgangsaktion ausgeführt und nichts versendet; eine Antwort erstellen Sie bei Bedarf separat."))
        {
            await DecideAsync(id, token => _reviews.AcknowledgeAsync(id, review.AiAnalysisId, token))
                .ConfigureAwait(true);
        }
    }

    private async Task RejectAsync()
    {
        // Rejection depends on the Pending status rather than CanDecide, so the two buttons can be
        // enabled under different conditions.
        if (Busy || _messageId is not { } id || _review is not { Status: AiReviewStatus.Pending } review)
        {
            return;
        }

        if (UserMessages.Confirm(
            this,
            "Die AI-Analyse als nicht zutreffend ablehnen?" + Environment.NewLine
            + "Die Ablehnung wird protokolliert; das AI-Ergebnis bleibt als Historie erhalten. "
            + "Vorgang, Rechnung und Kunde werden nicht geändert."))
        {
            await DecideAsync(id, token => _reviews.RejectAsync(id, review.AiAnalysisId, token))
                .ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Runs one decision call under the shared _operation slot and maps its failures to a message
    /// for the user. Known case or review conflicts show the exception text, rule errors add a
    /// prefix, persistence conflicts and other errors are logged. Success or failure, the state is
    /// refreshed afterwards, either by the ReviewDecided subscriber or by a local reload.
    /// </summary>
    private async Task DecideAsync(Guid id, Func<CancellationToken, Task> decide)
    {
        using CancellationTokenSource operation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _operation = operation;
        SetState("Status: Entscheidung wird gespeichert …", StatusRole.Information);
        UpdateButtons();
        string? error = null;
        try
        {
            // The delegate gets the linked token, so the Cancel button and teardown both reach the
            // service call.
            await Task.Run(() => decide(operation.Token), operation.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // Teardown: no dialog, event or reload, because the control is going away.
            return;
        }
        catch (OperationCanceledException)
        {
            error = "Abgebrochen – bitte den angezeigten Stand prüfen.";
        }
        catch (Exception ex) when (ex is ReceivableCaseChangedException
            or AiReviewOutdatedException
            or AiReviewAlreadyDecidedException)
        {
            error = ex.Message;
        }
        catch (Exception ex) when (ex is DomainRuleViolationException or EntityNotFoundException)
        {
            error = "Die Aktion wurde nicht ausgeführt: " + ex.Message;
        }
        catch (PersistenceConflictException ex)
        {
            // A persistence conflict is logged as a warning rather than an error, and the user is
            // told that nothing was changed.
            _logger.LogWarning(ex, "AI-Prüfentscheidung wegen eines Konflikts nicht gespeichert.");
            error = "Die Entscheidung konnte nicht gespeichert werden (z. B. zeitgleich in einer "
                + "anderen Programminstanz getroffen); es wurden keine Daten geändert.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AI-Prüfentscheidung fehlgeschlagen.");
            error = "Die Entscheidung konnte wegen eines unerwarteten Fehlers nicht gespeichert werden; "
                + "es wurden keine Daten geändert.";
        }
        finally
        {
            _operation = null;
        }

        if (error is not null)
        {
            // The error is shown before the refresh, and the refresh still follows, so the panel
            // displays the state as it is now stored.
            UserMessages.ShowError(this, error);
        }
        // A local copy of the event avoids a race if the last subscriber detaches between the null
        // check and the call.
        EventHandler<Guid>? handler = ReviewDecided;
        if (handler is not null)
        {
            // With a subscriber, refreshing is left to the host, which receives the message ID;
            // this panel does not reload itself in that case.
            handler(this, id);
        }
        else if (_messageId == id)
        {
            // Without a subscriber the panel reloads itself, but only if the same message is still
            // shown.
            await ShowMessageAsync(id, _caseCaption).ConfigureAwait(true);
        }
    }
}
