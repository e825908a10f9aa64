/*
 * Seeds a fictitious company profile and nine demo customers, but only while the Customers table
 * is empty. Each customer gets one euro invoice and one receivable case. SeedIfEmptyAsync reads
 * the clock once and places every scenario relative to that instant and the local date.
 * AddScenario creates the customer, invoice and case, runs an optional callback that moves them
 * into a particular state, and queues all three on the shared context. One SaveChangesAsync at the
 * end writes everything together with an audit entry. The method returns true when data was
 * written and false when customers already existed.
 */
using Microsoft.EntityFrameworkCore;
using TorroLix.Application.Common.Time;
using TorroLix.Application.Startup;
using TorroLix.Domain.Audit;
using TorroLix.Domain.Common;
using TorroLix.Domain.Companies;
using TorroLix.Domain.Customers;
using TorroLix.Domain.Invoices;
using TorroLix.Domain.Receivables;
using TorroLix.Infrastructure.Persistence;

namespace TorroLix.Infrastructure.Development;

/// <summary>
/// Legt fiktive Entwicklungs-Datensätze an, die verschiedene OP-Zustände und Tageslisten-Gründe
/// ohne externe Dienste oder Zugangsdaten abdecken.
/// </summary>
internal sealed class DevelopmentDataSeeder(
    IDbContextFactory<TorroLixDbContext> contextFactory,
    IClock clock) : IDevelopmentDataSeeder
{
    /// <summary>Herkunftskennung für Entwicklungsdaten.</summary>
    internal const string DemoSourceKey = "demo";

    private readonly IDbContextFactory<TorroLixDbContext> _contextFactory =
        contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));

    private readonly IClock _clock = clock ?? throw new ArgumentNullException(nameof(clock));

    public async Task<bool> SeedIfEmptyAsync(CancellationToken cancellationToken)
    {
        // A fresh context is created for this call, and the await using on the next line disposes
        // it when the method ends.
        var context = await _contextFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var contextScope = context.ConfigureAwait(false);
        // Only customers are checked. Existing company profiles, invoices or audit entries alone
        // do not prevent seeding.
        if (await context.Customers.AnyAsync(cancellationToken).ConfigureAwait(false))
            return false;

        // Capturing now and today once keeps every scenario's timestamps and dates consistent with
        // each other.
        var now = _clock.UtcNow;
        var today = _clock.GetLocalToday();
        // Invoice numbers carry the local year, so the first one reads DEMO-{year}-0001.
        var year = today.Year;

        context.CompanyProfiles.Add(CompanyProfile.Create(
            "Demo Forderungs GmbH (Demo)",
            CurrencyCode.Euro,
            now.AddDays(-60)));

        AddScenario(context, now,
            customerName: "Muster Maschinenbau GmbH (Demo)",
            externalCustomerId: "DEMO-K-1001",
            email: "buchhaltung@muster-maschinenbau.example.com",
            invoiceNumber: $"DEMO-{year}-0001",
            invoiceDate: today.AddDays(-10),
            dueDate: today.AddDays(20),
            originalAmount: 4250.00m, openAmount: 4250.00m);

        // This invoice is 21 days overdue and has a general follow-up due tomorrow that was
        // scheduled a day before now.
        AddScenario(context, now,
            customerName: "Beispiel Logistik AG (Demo)",
            externalCustomerId: "DEMO-K-1002",
            email: "rechnungen@beispiel-logistik.example.com",
            invoiceNumber: $"DEMO-{year}-0002",
            invoiceDate: today.AddDays(-35),
            dueDate: today.AddDays(-21),
            originalAmount: 1890.50m, openAmount: 1890.50m,
            configure: (_, receivableCase) => receivableCase.ScheduleFollowUp(
                FollowUpReason.General, today.AddDays(1),
                TorroLix.Domain.Common.ActorType.System, now.AddDays(-1)));

        // The open amount stays 980.00 even though the invoice is paid, because the paid state is
        // set by MarkPaid and not by the amount. Both the invoice and the case record the same
        // moment, five days before now.
        AddScenario(context, now,
            customerName: "Fiktiv Handels KG (Demo)",
            externalCustomerId: "DEMO-K-1003",
            email: "finanzen@fiktiv-handel.example.com",
            invoiceNumber: $"DEMO-{year}-0003",
            invoiceDate: today.AddDays(-55),
            dueDate: today.AddDays(-40),
            originalAmount: 980.00m, openAmount: 980.00m,
            configure: (invoice, receivableCase) =>
            {
                invoice.MarkPaid(now.AddDays(-5));
                receivableCase.CloseAsPaid(invoice, TorroLix.Domain.Common.ActorType.System,
                    now.AddDays(-5));
            });

        // The dispute is recorded three days ago and the review follow-up two days ago, so the two
        // actions keep a chronological order.
        AddScenario(context, now,
            customerName: "Demo Elektrotechnik GmbH (Demo)",
            externalCustomerId: "DEMO-K-1004",
            email: "einkauf@demo-elektrotechnik.example.com",
            invoiceNumber: $"DEMO-{year}-0004",
            invoiceDate: today.AddDays(-26),
            dueDate: today.AddDays(-12),
            originalAmount: 12400.00m, openAmount: 12400.00m,
            configure: (_, receivableCase) =>
            {
                receivableCase.RecordDispute("Kunde bemängelt den Lieferumfang (Demo).",
                    TorroLix.Domain.Common.ActorType.System, now.AddDays(-3));
                receivableCase.ScheduleFollowUp(FollowUpReason.DisputeReview,
                    today.AddDays(3), TorroLix.Domain.Common.ActorType.System, now.AddDays(-2));
            });

        // The invoice is half open: 1075.00 of 2150.00. A payment promise for seven days ahead is
        // recorded today, and the check follow-up falls one day after the promised date. Its
        // timestamp is one minute later than the promise, so the two actions do not share a
        // moment.
        AddScenario(context, now,
            customerName: "Probe Software UG (Demo)",
            externalCustomerId: "DEMO-K-1005",
            email: "office@probe-software.example.com",
            invoiceNumber: $"DEMO-{year}-0005",
            invoiceDate: today.AddDays(-44),
            dueDate: today.AddDays(-30),
            originalAmount: 2150.00m, openAmount: 1075.00m,
            configure: (_, receivableCase) =>
            {
                receivableCase.RecordPaymentPromise(today.AddDays(7), today,
                    TorroLix.Domain.Common.ActorType.System, now.AddDays(-4));
                receivableCase.ScheduleFollowUp(FollowUpReason.PaymentPromiseCheck,
                    today.AddDays(8), TorroLix.Domain.Common.ActorType.System,
                    now.AddDays(-4).AddMinutes(1));
            });

        // The due date equals today, so this invoice is due but not yet overdue.
        AddScenario(context, now,
            customerName: "Heute Druck GmbH (Demo)",
            externalCustomerId: "DEMO-K-1006",
            email: "rechnung@heute-druck.example.com",
            invoiceNumber: $"DEMO-{year}-0006",
            invoiceDate: today.AddDays(-14),
            dueDate: today,
            originalAmount: 640.00m, openAmount: 640.00m);

        AddScenario(context, now,
            customerName: "Kulanz Bau KG (Demo)",
            externalCustomerId: "DEMO-K-1007",
            email: "buchhaltung@kulanz-bau.example.com",
            invoiceNumber: $"DEMO-{year}-0007",
            invoiceDate: today.AddDays(-17),
            dueDate: today.AddDays(-3),
            originalAmount: 3100.00m, openAmount: 3100.00m);

        // The promised payment date lies two days in the past and was recorded six days ago, so
        // the promise date has already passed by today.
        AddScenario(context, now,
            customerName: "Versprochen Handel GmbH (Demo)",
            externalCustomerId: "DEMO-K-1008",
            email: "zahlung@versprochen-handel.example.com",
            invoiceNumber: $"DEMO-{year}-0008",
            invoiceDate: today.AddDays(-40),
            dueDate: today.AddDays(-25),
            originalAmount: 780.00m, openAmount: 780.00m,
            configure: (_, receivableCase) => receivableCase.RecordPaymentPromise(
                today.AddDays(-2), today.AddDays(-6),
                TorroLix.Domain.Common.ActorType.System, now.AddDays(-6)));

        // The invoice is flagged as missing from the source one day ago, and the case gets a note
        // with the same timestamp.
        AddScenario(context, now,
            customerName: "Prüf Logistik AG (Demo)",
            externalCustomerId: "DEMO-K-1009",
            email: "finanzen@pruef-logistik.example.com",
            invoiceNumber: $"DEMO-{year}-0009",
            invoiceDate: today.AddDays(-30),
            dueDate: today.AddDays(-16),
            originalAmount: 1450.00m, openAmount: 1450.00m,
            configure: (invoice, receivableCase) =>
            {
                invoice.MarkMissingFromSource(now.AddDays(-1));
                receivableCase.RecordMissingFromSourceSnapshot(
                    "Im vollständigen OP-Bestand (Demo) nicht enthalten – bitte prüfen.",
                    now.AddDays(-1));
            });

        context.AuditEntries.Add(AuditEntry.Create(
            TorroLix.Domain.Audit.AuditActionType.DevelopmentDataSeeded, "Database", null,
            "Fiktive Entwicklungsdaten angelegt (nur Development).",
            TorroLix.Domain.Common.ActorType.System, now));

        // All scenarios, the company profile and the audit entry are written by this single call.
        // Nothing is saved before it.
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    private static void AddScenario(
        TorroLixDbContext context,
        DateTimeOffset now,
        string customerName,
        string externalCustomerId,
        string email,
        string invoiceNumber,
        DateOnly invoiceDate,
        DateOnly dueDate,
        decimal originalAmount,
        decimal openAmount,
        Action<Invoice, ReceivableCase>? configure = null)
    {
        // Every customer, invoice and case in a scenario shares this timestamp, 30 days before
        // now, whatever its invoice date. Scenario three, for example, has an invoice date 55 days
        // ago but was created 30 days ago.
        var openedAt = now.AddDays(-30);
        var customer = Customer.Create(
            customerName,
            ExternalReference.Create(DemoSourceKey, externalCustomerId),
            email,
            openedAt);
        var invoice = Invoice.Create(
            customer.Id,
            invoiceNumber,
            externalReference: null,
            invoiceDate,
            dueDate,
            new Money(originalAmount, CurrencyCode.Euro),
            new Money(openAmount, CurrencyCode.Euro),
            openedAt);
        var receivableCase = ReceivableCase.Open(
            invoice.Id, TorroLix.Domain.Common.ActorType.System, openedAt);
        // The callback runs before the adds, so it changes the entities in memory and the context
        // picks up their final state.
        configure?.Invoke(invoice, receivableCase);

        context.Customers.Add(customer);
        context.Invoices.Add(invoice);
        context.ReceivableCases.Add(receivableCase);
    }
}
