namespace TorroLix.Application.Ai;

/// <summary>Review status of a stored AI analysis.</summary>
public enum AiReviewStatus
{
    /// <summary>No human decision yet.</summary>
    Pending = 1,

    /// <summary>Accepted by a human.</summary>
    Accepted = 2,

    /// <summary>Rejected by a human.</summary>
    Rejected = 3,

    /// <summary>Replaced by a newer analysis.</summary>
    Superseded = 4,

    /// <summary>Acknowledged.</summary>
    Acknowledged = 5,
}
