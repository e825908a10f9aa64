using TorroLix.Application.Ai;
using TorroLix.WinForms.Theming;

namespace TorroLix.WinForms.Views.Communications;

internal sealed partial class AiAnalysisPanel
{
    /// <summary>
    /// Enables the actions for the shown message: analyse (first time) or re-analyse, draft, cancel
    /// while running; apply for a promise, dispute or payment check; acknowledge or reject an open
    /// proposal.
    /// </summary>
    private void UpdateButtons()
    {
        var idle = !Busy && _messageId is not null;
        var state = _state;
        var analysed = state?.Latest is not null;

        _analyzeButton.Enabled = idle && state is { ClassificationAvailable: true } && !analysed;
        _reanalyzeButton.Enabled = idle && state is { ClassificationAvailable: true } && analysed;
        _draftButton.Enabled = idle && state is { DraftingAvailable: true };
        _cancelButton.Enabled = Busy;

        var review = _review;
        var applyText = review is null ? null : ApplyText(review.ProposedAction);
        _applyButton.Visible = applyText is not null;
        if (review is not null && applyText is not null)
        {
            _applyButton.Text = applyText;
            UiStyler.ApplyButton(_applyButton, ApplyRole(review.ProposedAction));
        }

        _applyButton.Enabled = idle && review is { CanDecide: true } && applyText is not null;
        var canAcknowledge = review is { CanDecide: true } && !AiReviewPolicy.ChangesCase(review.ProposedAction);
        var canReject = review is { Status: AiReviewStatus.Pending };
        _acknowledgeButton.Visible = canAcknowledge;
        _acknowledgeButton.Enabled = idle && canAcknowledge;
        _rejectButton.Visible = canReject;
        _rejectButton.Enabled = idle && canReject;
    }
}
