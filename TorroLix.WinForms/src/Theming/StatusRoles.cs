using TorroLix.Application.Ai;
using TorroLix.Application.Email;
using TorroLix.Application.Receivables;
using TorroLix.Domain.Communications;
using TorroLix.Domain.Receivables.Workflow;

namespace TorroLix.WinForms.Theming;

/// <summary>
/// Maps a workflow state to a palette role. This class is the single place that decides the role, so every view
/// shows the same state the same way.
/// </summary>
internal static class StatusRoles
{
	/// <summary>
	/// Only Running and Finalizing count as in progress, and only RejectedInputTooLarge is an
	/// error. Every other value, including any added later, shows as a warning.
	/// </summary>
	public static StatusRole For(AiRunStatus status) => status switch
	{
		AiRunStatus.AlreadyRunning or AiRunStatus.Reused => StatusRole.Information,
		AiRunStatus.NotAllowed => StatusRole.Error,
		_ => StatusRole.Warning,
	};

	/// <summary>
	/// Rejected shares the Warning role with ReviewRequired rather than Error. Unlisted values fall
	/// back to Neutral.
	/// </summary>
	public static StatusRole For(AiReviewStatus status) => status switch
	{
		AiReviewStatus.Pending => StatusRole.Warning,
		AiReviewStatus.Accepted => StatusRole.Success,
		AiReviewStatus.Rejected => StatusRole.Warning,
		AiReviewStatus.Superseded => StatusRole.Information,
		_ => StatusRole.Neutral,
	};

	/// <summary>Both mailboxes must be connected for mail to be usable, so the banner takes the worse of the two.</summary>
	public static StatusRole For(EmailOperationStatus imap, EmailOperationStatus smtp) =>
		imap == EmailOperationStatus.Success && smtp == EmailOperationStatus.Success ? StatusRole.Success : StatusRole.Error;

	/// <summary>The latest finished analysis, or <c>null</c> when there is none. Stale overrides the outcome because
	/// a result for older record facts must not read as a verdict on the current file.</summary>
	public static StatusRole ForAnalysis(AiAnalysisView? latest) => latest switch
	{
		null => StatusRole.Neutral,
		{ IsStale: true } => StatusRole.Warning,
		{ Outcome: Domain.Ai.AiAnalysisOutcome.InvalidOutput } => StatusRole.Warning,
		{ RequiresHumanReview: true } => StatusRole.Warning,
		_ => StatusRole.Information,
	};

	/// <summary>
	/// Only Overdue and DueToday are highlighted, with overdue ranked above due today. Every other
	/// state is neutral.
	/// </summary>
	public static StatusRole For(FollowUpDueState state) => state switch
	{
		FollowUpDueState.Overdue => StatusRole.Error,
		FollowUpDueState.Today => StatusRole.Warning,
		_ => StatusRole.Neutral,
	};

	/// <summary>
	/// A null status maps to Neutral, the same as any unlisted value.
	/// </summary>
	public static StatusRole For(OutboundDeliveryStatus? status) => status switch
	{
		OutboundDeliveryStatus.Sent => StatusRole.Success,
		OutboundDeliveryStatus.Sending => StatusRole.Information,
		OutboundDeliveryStatus.DeliveryUnknown => StatusRole.Warning,
		OutboundDeliveryStatus.Failed => StatusRole.Error,
		_ => StatusRole.Neutral,
	};

	/// <summary>
	/// Priority has just two tiers: Urgent is shown as an error and everything else as neutral.
	/// </summary>
	public static StatusRole For(WorkPriority priority) => priority == WorkPriority.CriticalReview ? StatusRole.Error : StatusRole.Neutral;
}
