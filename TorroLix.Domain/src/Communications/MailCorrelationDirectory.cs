namespace TorroLix.Domain.Communications;

/// <summary>
/// A pre-loaded index over the workspace's contact mail and case invoice numbers. The resolver's
/// lookups run over this in memory rather than against the database, which is what keeps
/// resolution readable as a rule table and cheap enough to run for every retrieved message.
/// </summary>
public sealed class MailCorrelationDirectory
{
    private readonly ILookup<string, Guid> _customersByEmail;
    private readonly ILookup<Guid, CorrelationCase> _casesByCustomer;
    private readonly Dictionary<Guid, Guid> _customerByCase;
    private readonly IReadOnlyDictionary<string, Guid> _outgoingMessageCases;

    public MailCorrelationDirectory(
        IEnumerable<CorrelationCustomer> customers,
        IEnumerable<CorrelationCase> cases,
        IReadOnlyDictionary<string, Guid> outgoingMessageCases)
    {
        ArgumentNullException.ThrowIfNull(customers);
        ArgumentNullException.ThrowIfNull(cases);
        ArgumentNullException.ThrowIfNull(outgoingMessageCases);

        // A stored address that no longer normalizes cleanly can never match, so it is
        // dropped here rather than failing the whole load over one malformed row.
        _customersByEmail = customers
            .Select(c => (Email: EmailAddresses.TryNormalize(c.EmailAddress), c.CustomerId))
            .Where(c => c.Email is not null)
            .Distinct()
            .ToLookup(c => c.Email!, c => c.CustomerId, StringComparer.Ordinal);

        // Materialized once because the cases are enumerated twice below.
        var caseList = cases.ToList();
        // Duplicate rows for a case under one customer are kept, so CasesOf can yield the same
        // case more than once.
        _casesByCustomer = caseList.ToLookup(c => c.CustomerId);

        // A case listed under two different customers cannot be attributed to either of
        // them, so it is left out of the lookup instead of taking a side.
        _customerByCase = caseList
            .GroupBy(c => c.ReceivableCaseId)
            .Where(g => g.Select(c => c.CustomerId).Distinct().Count() == 1)
            .ToDictionary(g => g.Key, g => g.First().CustomerId);

        _outgoingMessageCases = outgoingMessageCases;
    }

    /// <summary>
    /// Expects an already normalized address, since keys were normalized and compared ordinally; an
    /// unknown address yields an empty list, never null.
    /// </summary>
    public IReadOnlyList<Guid> CustomersWithEmail(string normalizedEmail)
        => _customersByEmail[normalizedEmail].Distinct().ToList();

    /// <summary>
    /// Unknown customers yield an empty sequence rather than throwing.
    /// </summary>
    public IEnumerable<CorrelationCase> CasesOf(Guid customerId) => _casesByCustomer[customerId];

    /// <summary>
    /// Null both for unknown cases and for cases listed under more than one customer.
    /// </summary>
    public Guid? CustomerOfCase(Guid receivableCaseId)
        => _customerByCase.TryGetValue(receivableCaseId, out var customerId) ? customerId : null;

    /// <summary>
    /// Lookup follows whatever key comparer the supplied dictionary was built with.
    /// </summary>
    public Guid? CaseOfOutgoingMessage(string messageId)
        => _outgoingMessageCases.TryGetValue(messageId, out var caseId) ? caseId : null;
}
