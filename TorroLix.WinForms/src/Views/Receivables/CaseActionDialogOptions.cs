using System;
using TorroLix.Domain.Receivables;
using TorroLix.WinForms.Theming;

namespace TorroLix.WinForms.Views.Receivables;

/// <summary>What the dialog needs to know to ask for a precaution: intro, date, reason/text
/// and the OK/Cancel buttons.</summary>
internal sealed record CaseActionDialogOptions(string Title, string Intro)
{
    public string? DateCaption { get; init; }

    /// <summary>The date may be left empty.</summary>
    public bool DateOptional { get; init; }

    /// <summary>
    /// Earliest date the dialog offers; null sets no lower limit.
    /// </summary>
    public DateOnly? MinDate { get; init; }
    public DateOnly? DefaultDate { get; init; }

    /// <summary>Ask why the follow-up is owed?</summary>
    public bool AskFollowUpReason { get; init; }

    /// <summary>
    /// Reason preselected in the dialog; FirstContact unless a caller sets another.
    /// </summary>
    public FollowUpReason DefaultFollowUpReason { get; init; } = FollowUpReason.General;

    /// <summary>The free-text box; null leaves it out.</summary>
    public string? TextCaption { get; init; }
    /// <summary>
    /// Text placed in the free-text box at the start; null leaves it without a preset.
    /// </summary>
    public string? DefaultText { get; init; }
    public bool TextRequired { get; init; }

    public string? ConfirmText { get; init; }

    /// <summary>
    /// Label and role of the confirm button; without overrides it reads "OK" and is shown as the
    /// primary action.
    /// </summary>
    public string OkText { get; init; } = "OK";
    public ButtonRole OkRole { get; init; } = ButtonRole.Primary;
}

/// <summary>What the dialog gives back: the date and the follow-up reason, each optional, plus the free text.</summary>
internal sealed record CaseActionInput(DateOnly? Date, FollowUpReason? FollowUpReason, string Text);
