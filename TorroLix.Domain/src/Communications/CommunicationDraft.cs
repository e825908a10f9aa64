/*
 * Holds an outbound draft for a receivable case and enforces its lifecycle. Create and
 * CreateAiReply build a Draft, Update edits it, Approve pins it to a case-state fingerprint,
 * Submit hands it on once, ReturnToDraft reopens it, and Discard ends it. EnsureEditable blocks
 * changes once a draft is submitted or discarded. SetContent is the one path that validates
 * subject and body. Every edit or return to draft clears the approval, so only content approved
 * as-is carries an ApprovedCaseVersion.
 */
using TorroLix.Domain.Ai;
using TorroLix.Domain.Common;

namespace TorroLix.Domain.Communications;

/// <summary>
/// Ein Entwurf einer ausgehenden Nachricht zu einem Vorgang: Entwurf → freigegeben → übermittelt,
/// oder verworfen. Die Freigabe bindet den Entwurf an den Stand des Vorgangs
/// (<see cref="ApprovedCaseVersion"/>); jede Änderung hebt sie auf.
/// </summary>
public sealed class CommunicationDraft
{
    /// <summary>
    /// Passed both to MessageText.SingleLine and to Guard.RequiredText in SetContent; the body
    /// limit is checked only by RequiredText.
    /// </summary>
    public const int SubjectMaxLength = 500;
    public const int BodyMaxLength = 20000;
    /// <summary>
    /// AI limits are used only by CreateAiReply.
    /// </summary>
    public const int AiModelIdMaxLength = 100;
    public const int AiInputFingerprintMaxLength = 64;

    private CommunicationDraft() { }

    public Guid Id { get; private set; }

    public Guid ReceivableCaseId { get; private set; }

    /// <summary>Die beantwortete Nachricht eines AI-Antwortentwurfs.</summary>
    public Guid? SourceMessageId { get; private set; }

    public DraftKind Kind { get; private set; }

    public DraftOrigin Origin { get; private set; }

    public DraftStatus Status { get; private set; }

    public string Recipient { get; private set; } = string.Empty;

    public string Subject { get; private set; } = string.Empty;

    public string Body { get; private set; } = string.Empty;

    public AiProviderType? AiProvider { get; private set; }

    public string? AiModelId { get; private set; }

    public string? AiInputFingerprint { get; private set; }

    /// <summary>Der Stand des Vorgangs, gegen den freigegeben wurde.</summary>
    public string? ApprovedCaseVersion { get; private set; }

    public DateTimeOffset CreatedAtUtc { get; private set; }

    public DateTimeOffset UpdatedAtUtc { get; private set; }

    public DateTimeOffset? ApprovedAtUtc { get; private set; }

    public DateTimeOffset? SubmittedAtUtc { get; private set; }

    public static CommunicationDraft Create(
        Guid receivableCaseId, DraftKind kind, string recipient, string subject, string body, DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc);
        // Rejects integers cast to DraftKind that name no member, e.g. (DraftKind)99.
        if (!Enum.IsDefined(kind))
            throw new DomainRuleViolationException("Unbekannte Art des Entwurfs.");

        // A recipient that EmailAddresses.TryNormalize cannot normalize aborts creation. Subject
        // and body are set afterwards through SetContent, so both factories share one validation.
        var draft = new CommunicationDraft
        {
            Id = Guard.NewId(nowUtc),
            ReceivableCaseId = Guard.RequiredId(receivableCaseId, "Der Vorgang des Entwurfs"),
            Kind = kind,
            Origin = DraftOrigin.Manual,
            Status = DraftStatus.Draft,
            Recipient = EmailAddresses.TryNormalize(recipient)
                        ?? throw new DomainRuleViolationException("Der Empfänger ist keine gültige E-Mail-Adresse."),
            CreatedAtUtc = nowUtc
        };
        draft.SetContent(subject, body, nowUtc);
        return draft;
    }

    /// <summary>Ein AI-gestützter Antwortentwurf auf eine eingegangene Nachricht.</summary>
    public static CommunicationDraft CreateAiReply(
        Guid receivableCaseId, Guid sourceMessageId, string recipient, string subject, string body,
        AiProviderType provider, string modelId, string inputFingerprint, DateTimeOffset nowUtc)
    {
        // Reuses Create for all base checks, then switches Origin to Ai; AI replies are always
        // DraftKind.General.
        var draft = Create(receivableCaseId, DraftKind.General, recipient, subject, body, nowUtc);
        draft.Origin = DraftOrigin.Ai;
        draft.SourceMessageId = Guard.RequiredId(sourceMessageId, "Die beantwortete Nachricht");
        draft.AiProvider = provider;
        draft.AiModelId = Guard.RequiredText(modelId, AiModelIdMaxLength, "Das Modell");
        draft.AiInputFingerprint = Guard.RequiredText(inputFingerprint, AiInputFingerprintMaxLength, "Der Fingerabdruck der AI-Eingabe");
        return draft;
    }

    /// <summary>Ändert Betreff und Text; eine Freigabe entfällt damit.</summary>
    public void Update(string subject, string body, DateTimeOffset nowUtc)
    {
        // Runs before any change, so a submitted or discarded draft stays untouched. An approved
        // draft falls back to Draft and loses its approval.
        EnsureEditable();
        SetContent(subject, body, nowUtc);
        Status = DraftStatus.Draft;
        ApprovedCaseVersion = null;
        ApprovedAtUtc = null;
    }

    /// <summary>Gibt den Entwurf gegen den Stand <paramref name="caseVersionFingerprint"/> frei.</summary>
    public void Approve(string caseVersionFingerprint, DateTimeOffset nowUtc)
    {
        // Also allowed on an already approved draft; the new fingerprint, up to 8000 characters,
        // replaces the old one.
        Guard.Utc(nowUtc);
        EnsureEditable();
        ApprovedCaseVersion = Guard.RequiredText(caseVersionFingerprint, 8000, "Der Stand des Vorgangs");
        Status = DraftStatus.Approved;
        ApprovedAtUtc = nowUtc;
        UpdatedAtUtc = nowUtc;
    }

    /// <summary>Verwirft den Entwurf; ein übermittelter Entwurf bleibt.</summary>
    public void Discard(DateTimeOffset nowUtc)
    {
        // Works from Draft or Approved; a second Discard throws through EnsureEditable.
        Guard.Utc(nowUtc);
        EnsureEditable();
        Status = DraftStatus.Discarded;
        UpdatedAtUtc = nowUtc;
    }

    /// <summary>Übermittelt den freigegebenen Entwurf an den Versand; nur einmal je Freigabe.</summary>
    public void Submit(DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc);
        // Only Approved may pass. Calling Submit again on a submitted draft throws with the
        // "already sent" message.
        if (Status != DraftStatus.Approved)
            throw new DomainRuleViolationException(Status == DraftStatus.Submitted
                ? "Der Entwurf wurde bereits versendet."
                : "Der Entwurf ist nicht freigegeben.");
        Status = DraftStatus.Submitted;
        SubmittedAtUtc = nowUtc;
        UpdatedAtUtc = nowUtc;
    }

    /// <summary>Nach sicher gescheitertem Versand wird der Entwurf wieder bearbeitbar; die Freigabe entfällt.</summary>
    public void ReturnToDraft(DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc);
        // Clears approval and submission time, so a new Approve is required before the next
        // Submit.
        if (Status != DraftStatus.Submitted)
            throw new DomainRuleViolationException("Nur ein übermittelter Entwurf kann zurückgegeben werden.");
        Status = DraftStatus.Draft;
        ApprovedCaseVersion = null;
        ApprovedAtUtc = null;
        SubmittedAtUtc = null;
        UpdatedAtUtc = nowUtc;
    }

    private void EnsureEditable()
    {
        // Approved drafts remain editable here; the caller decides whether the approval is
        // dropped.
        if (Status is DraftStatus.Submitted or DraftStatus.Discarded)
            throw new DomainRuleViolationException("Der Entwurf ist bereits versendet oder verworfen.");
    }

    /// <summary>
    /// Sets no status. Guard.Utc here also covers the Create path, and the subject is reduced to
    /// one line before it must be non-empty.
    /// </summary>
    private void SetContent(string subject, string body, DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc);
        Subject = Guard.RequiredText(MessageText.SingleLine(subject, SubjectMaxLength), SubjectMaxLength, "Der Betreff");
        Body = Guard.RequiredText(MessageText.MultiLine(body), BodyMaxLength, "Der Text");
        UpdatedAtUtc = nowUtc;
    }
}
