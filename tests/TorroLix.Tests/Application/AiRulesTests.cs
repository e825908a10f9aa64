/*
 * Checks two AI rules of the application layer. The first is which review action each classified
 * communication intent proposes, and whether that action changes the receivable case. The second
 * is that the classification parser returns null for model output that breaks its schema. The
 * parser gets a fixed today, so its window for a promised payment date gives the same result on
 * every run.
 */
using TorroLix.Application.Ai;
using TorroLix.Domain.Ai;

namespace TorroLix.Tests.Application;

public class AiRulesTests
{
    /// <summary>
    /// Both the accepted promise date of 2026-12-20, 19 days ahead, and the rejected one of
    /// 2031-01-01 are measured from this date.
    /// </summary>
    private static readonly DateOnly Today = new(2026, 12, 1);

    /// <summary>
    /// Only the promise and dispute proposals change the case; a reply, a payment verification for
    /// an already-paid claim and a plain review leave it as it is.
    /// </summary>
    [Theory]
    [InlineData(CommunicationIntent.PaymentPromised, AiReviewAction.ProposePaymentPromise, true)]
    [InlineData(CommunicationIntent.InvoiceDispute, AiReviewAction.ProposeDispute, true)]
    [InlineData(CommunicationIntent.GeneralQuestion, AiReviewAction.ProposeReply, false)]
    [InlineData(CommunicationIntent.AlreadyPaid, AiReviewAction.ProposePaymentVerification, false)]
    [InlineData(CommunicationIntent.Unknown, AiReviewAction.ReviewOnly, false)]
    public void Review_policy_proposes_an_action_per_intent(CommunicationIntent intent, AiReviewAction expected, bool changesCase)
    {
        Assert.Equal(expected, AiReviewPolicy.ProposedActionFor(intent));
        Assert.Equal(changesCase, AiReviewPolicy.ChangesCase(expected));
    }

    [Fact]
    public void Classification_output_is_checked_against_its_schema()
    {
        // The model reports requires_human_review as false here, yet the parsed result must say
        // true.
        var valid = AiOutputParsers.ParseClassification(
            """{"intent":"PaymentPromised","confidence":0.9,"payment_promise_date":"2026-12-20","invoice_reference":"RE-1","reason_short":"Zahlung bis 20.12. zugesagt","requires_human_review":false}""",
            Today);
        Assert.NotNull(valid);
        Assert.Equal(CommunicationIntent.PaymentPromised, valid!.Intent);
        Assert.Equal(new DateOnly(2026, 12, 20), valid.PaymentPromiseDate);
        // Ein Zahlungsdatum führt immer zur menschlichen Prüfung.
        Assert.True(valid.RequiresHumanReview);

        // Unbekannte Absicht, zusätzliches Feld und ein Datum außerhalb des Fensters werden verworfen.
        Assert.Null(AiOutputParsers.ParseClassification(
            """{"intent":"Refund","confidence":0.9,"payment_promise_date":"","invoice_reference":"","reason_short":"x","requires_human_review":false}""", Today));
        // Every known field here is valid, so one unexpected property is enough to fail the whole
        // output rather than being ignored.
        Assert.Null(AiOutputParsers.ParseClassification(
            """{"intent":"Unknown","confidence":0.9,"payment_promise_date":"","invoice_reference":"","reason_short":"x","requires_human_review":false,"extra":1}""", Today));
        // About four years after Today, this date is refused, although the same intent with
        // 2026-12-20 is accepted above.
        Assert.Null(AiOutputParsers.ParseClassification(
            """{"intent":"PaymentPromised","confidence":0.9,"payment_promise_date":"2031-01-01","invoice_reference":"","reason_short":"x","requires_human_review":false}""", Today));
    }
}
