/*
 * Exercises the pure sales rules without storage: cart building, tendering, sale assembly, receipt
 * layout, returns, voids, shift summaries and money parsing. The fixtures build sales through
 * SaleBuilder.Build. Build gives null when the cart is empty or the tender falls short, so the
 * null-forgiving operator is used only where payment covers the total.
 */
using Jaldevio.Retail.Core.Printing;
using Jaldevio.Retail.Core.Sales;
using Jaldevio.Retail.Core.Security;
using Jaldevio.Retail.Core.Shifts;
using PM = Jaldevio.Retail.Core.Sales.PaymentMethod;

public class CoreTests
{
    /// <summary>
    /// Sugar is a fixed-quantity item at 5,230 with 18% VAT. Rice is weighed and zero-rated, so
    /// each Add of it makes a new line, while repeated Sugar adds merge into one.
    /// </summary>
    static readonly CatalogueEntry Sugar = new(Guid.NewGuid(), "Sugar 1kg", "600100", 5_230, 18, true, false, 40);
    static readonly CatalogueEntry Rice = new(Guid.NewGuid(), "Rice (kg)", null, 4_800, 0, true, true, 100);
    static readonly CatalogueEntry Radio = new(Guid.NewGuid(), "Radio", "700200", 20_000, 18, true, false, 5);
    /// <summary>
    /// At is UTC, and receipts here are rendered with the UTC zone, so they show 09:30 unchanged.
    /// </summary>
    static readonly DateTimeOffset At = new(2026, 12, 14, 9, 30, 0, TimeSpan.Zero);

    static SaleRecord PaidSale(out Cart cart)
    {
        cart = new Cart();
        cart.Add(Radio);
        // Tender.Tidy trims the mobile reference and upper-cases it to ABC123. The 25,000 paid
        // covers the 20,000 radio plus the 2,000 tip given as Build's last argument, leaving 3,000
        // change.
        var pays = new List<PaymentEntry> { Tender.Tidy(new(PM.MobileMoney, 15_000, "MTN", " abc123 ")), new(PM.Cash, 10_000, null, null) };
        // The with expression sets the receipt number here rather than through a store.
        return SaleBuilder.Build(cart, pays, Guid.NewGuid(), At, Guid.NewGuid(), "Amina", "S1", 3, 2_000)! with { ReceiptNo = "R000007" };
    }

    static SaleRecord DiscountedSugar()
    {
        var cart = new Cart();
        cart.Add(Sugar);
        cart.Add(Sugar);
        // A 10% discount on the merged two-unit line gives 10,460 less 1,046 = 9,414, which the
        // 10,000 cash covers.
        cart.SetDiscount(cart.Lines[0].LineId, 10, null);
        return SaleBuilder.Build(cart, [new(PM.Cash, 10_000, null, null)], Guid.NewGuid(), At, Guid.NewGuid(), "Amina", "S1", 3, 0)!;
    }

    [Fact]
    public void PinIsHashedSaltedAndVerified()
    {
        var hash = PinHasher.Hash("4821");
        // Each hash is salted, so two hashes of one PIN differ, yet both verify.
        Assert.NotEqual(hash, PinHasher.Hash("4821"));
        Assert.True(PinHasher.Verify("4821", hash));
        Assert.False(PinHasher.Verify("4822", hash));
        Assert.False(PinHasher.NeedsRehash(hash));
        // A hash made with 1,000 as the second argument is flagged for rehash, while one made with
        // the default is not.
        Assert.True(PinHasher.NeedsRehash(PinHasher.Hash("4821", 1_000)));
    }

    [Fact]
    public void CartTotalsCarryDiscountVatAndRounding()
    {
        var cart = new Cart();
        Assert.True(cart.Add(Sugar).Ok);
        cart.Add(Sugar);
        cart.Add(Rice);
        // The two Sugar adds merge and Rice adds a second line, so the totals count 2 lines and
        // 3.5 units (2 + 1.5).
        Assert.Equal(2, cart.Lines.Count);
        Assert.True(cart.SetQuantity(cart.Lines[1].LineId, 1.5m).Ok);
        // After the discount, 17,660 − 1,046 leaves 16,614, which the totals bring to 16,600, a
        // rounding field of −14.
        Assert.True(cart.SetDiscount(cart.Lines[0].LineId, 10, null).Ok);

        // Sugar 2 x 5,230 = 10,460 less 10% = 9,414, VAT 18% inside: 1,436. Rice 1.5 kg = 7,200.
        Assert.Equal(new CartTotals(17_660, 1_046, 1_436, -14, 16_600, 2, 3.5m), cart.Totals());
    }

    [Fact]
    public void MobileAndCashPayWithTipAndChange()
    {
        var sale = PaidSale(out var cart);
        Assert.Equal("ABC123", sale.Payments[0].Reference);
        // Due is 22,000 (the 20,000 total plus the 2,000 tip) against 25,000 paid, so nothing
        // remains and 3,000 is change.
        Assert.Equal(new TenderStatus(22_000, 25_000, 0, 3_000, true), Tender.Status(22_000, sale.Payments));
        // The tip is booked to cash and stays out of the 20,000 sale total.
        Assert.Equal((3_000L, 2_000L, PM.Cash, 20_000L), (sale.ChangeMinor, sale.TipMinor, sale.TipMethod, sale.Totals.TotalMinor));
        // Mobile money alone, 15,000, falls short of 22,000, so Build gives null; an empty cart
        // gives null however much is paid.
        Assert.Null(SaleBuilder.Build(cart, [sale.Payments[0]], Guid.NewGuid(), At, Guid.NewGuid(), "Amina", "S1", 3, 2_000));
        Assert.Null(SaleBuilder.Build(new Cart(), sale.Payments, Guid.NewGuid(), At, Guid.NewGuid(), "Amina", "S1", 3, 0));
    }

    [Fact]
    public void ReceiptIsLaidOutForTheSale()
    {
        // copy: true adds the COPY line, and the 32-column profile bounds every line, as checked
        // below.
        var lines = ReceiptRenderer.Sale(PaidSale(out _), new ReceiptSettings("Mama Shop", false), new PrinterProfile("", 32), "Till 1", copy: true, TimeZoneInfo.Utc);
        var text = lines.Select(l => l.Text).ToList();
        Assert.Equal(new ReceiptLine("Mama Shop", LineAlign.Center, true), lines[0]);
        Assert.Equal("COPY", text[1]);
        // TwoColumns puts the label left and the value right within the width, so the expected
        // line is built with the same helper.
        Assert.Contains(ReceiptRenderer.TwoColumns("Receipt", "R000007", 32), text);
        // The label is padded so the value ends at column 32: 4 letters, 11 spaces and 17
        // characters of time in the zone passed.
        Assert.Contains("Time           14 Dec 2026 09:30", text);
        Assert.Contains("  1 x 20,000              20,000", text);
        // The MTN payment prints as MTN Money followed by its tidied reference.
        Assert.Contains("MTN Money ABC123          15,000", text);
        // The Change line is flagged with true in its third value, as the centred header is.
        Assert.Contains(new ReceiptLine("Change                     3,000", LineAlign.Left, true), lines);
        Assert.All(text, t => Assert.True(t.Length <= 32));
        // Wrap breaks at spaces, and a word longer than the width is cut into width-sized pieces:
        // wordthatneedscut at 9 gives wordthatn and eedscut.
        Assert.Equal(["a very", "long", "wordthatn", "eedscut"], ReceiptRenderer.Wrap("a very long wordthatneedscut", 9));
    }

    [Fact]
    public void PartialReturnRefundsItsShare()
    {
        var sale = DiscountedSugar();
        var line = sale.Lines[0].LineId;
        var (refund, problem) = ReturnRules.Build(sale, [], new Dictionary<Guid, decimal> { [line] = 1 }, PM.Cash, "Torn bag", Guid.NewGuid(), "S2", "Amina", At);
        Assert.Null(problem);
        // Returning 1 of 2 units refunds half the discounted 9,414 line, 4,707, and half its 1,436
        // VAT, 718. The refund takes the shift passed in, S2, not the sale's S1.
        Assert.Equal((4_707L, 718L, "S2"), (refund!.TotalMinor, refund.VatMinor, refund.ShiftId));
        // Earlier returns are passed in, so the unit already returned counts against the 2 asked
        // for here.
        var again = ReturnRules.Build(sale, [refund], new Dictionary<Guid, decimal> { [line] = 2 }, PM.Cash, "Torn", Guid.NewGuid(), "S2", "Amina", At);
        Assert.Equal("Only 1 of Sugar 1kg can still be returned.", again.Problem);
    }

    [Fact]
    public void ShiftIsSummarisedAndReportedShort()
    {
        var shift = new ShiftRecord("S1", At, Guid.NewGuid(), "Amina", 50_000, At.AddHours(8), "Juma", 51_000);
        var voided = DiscountedSugar() with { IsVoided = true };
        var sugar = DiscountedSugar();
        // The refund is built as in the return test: 4,707 back in cash.
        var refund = ReturnRules.Build(sugar, [], new Dictionary<Guid, decimal> { [sugar.Lines[0].LineId] = 1 }, PM.Cash, "Torn bag", Guid.NewGuid(), "S1", "Amina", At).Refund;
        // The −1,000 cash move is a payout and is reported as PaidOut 1,000.
        var summary = ShiftTotals.Summarise(shift, [PaidSale(out _), voided], [refund!], [new CashMove("S1", -1_000, "Bread for staff", At)]);

        // Only the unvoided sale counts. Its cash takings of 5,000 are the 10,000 cash less 3,000
        // change and the 2,000 tip, which is kept apart as TipCash.
        Assert.Equal((1, 20_000L, 5_000L, 15_000L, 15_000L, 2_000L), (summary.SaleCount, summary.GrossMinor, summary.CashTakingsMinor, summary.MobileTakingsMinor, summary.MtnMinor, summary.TipCashMinor));
        // The voided sale counts at 9,400, its rounded sale total, while the refund keeps its
        // unrounded 4,707.
        Assert.Equal((1, 9_400L, 1, 4_707L, 1_000L), (summary.VoidCount, summary.VoidValueMinor, summary.ReturnCount, summary.CashRefundsMinor, summary.PaidOutMinor));
        // Expected cash is the 50,000 opening + 5,000 takings + 2,000 cash tip − 4,707 refund −
        // 1,000 paid out = 51,293.
        Assert.Equal(51_293, summary.ExpectedCashMinor);

        var text = ShiftReport.Render(shift, summary, 51_000, new ReceiptSettings("", false), new PrinterProfile("", 32), "Till 1", TimeZoneInfo.Utc).Select(l => l.Text).ToList();
        Assert.Contains("Cash expected             51,293", text);
        // The 51,000 counted is 293 under the 51,293 expected, so the report prints SHORT.
        Assert.Contains("SHORT                        293", text);
    }

    [Fact]
    public void CartRefusesBadProductsQuantitiesAndDiscounts()
    {
        var cart = new Cart();
        // Inactive or zero-priced products are refused and leave the cart empty.
        Assert.False(cart.Add(Sugar with { IsActive = false }).Ok);
        Assert.False(cart.Add(Sugar with { PriceMinor = 0 }).Ok);
        Assert.True(cart.IsEmpty);
        cart.Add(Sugar);
        cart.Add(Rice);
        cart.Add(Rice);
        // Weighed Rice added twice makes two lines, so there are three in all.
        Assert.Equal(3, cart.Lines.Count);
        var sugar = cart.Lines[0].LineId;
        // Quantity zero is refused with a message about removing the line. A fractional quantity
        // is refused for Sugar but accepted for weighed Rice.
        Assert.Contains("Remove", cart.SetQuantity(sugar, 0).Problem);
        Assert.False(cart.SetQuantity(sugar, 1.5m).Ok);
        Assert.True(cart.SetQuantity(cart.Lines[1].LineId, 0.25m).Ok);
        // A discount above 100% is refused. Approval is needed above 10%, so exactly 10 passes and
        // 10.5 does not.
        Assert.False(cart.SetDiscount(sugar, 101, null).Ok);
        Assert.False(DiscountPolicy.NeedsApproval(10));
        Assert.True(DiscountPolicy.NeedsApproval(10.5m));
    }

    [Fact]
    public void TenderRefusesWhatCannotBeTaken()
    {
        PaymentEntry[] cash = [new(PM.Cash, 5_000, null, null)];
        // Check returns a problem message, or null when the payment can be taken, against a 20,000
        // total.
        Assert.NotNull(Tender.Check(20_000, [], new(PM.Cash, 0, null, null)));
        Assert.NotNull(Tender.Check(20_000, [], new(PM.MobileMoney, 5_000, "MTN", " ")));
        Assert.NotNull(Tender.Check(20_000, [], new(PM.MobileMoney, 5_000, "Vodafone", "X1")));
        // With 5,000 cash already in, card may cover at most the 15,000 left, while cash may go
        // over it and give change.
        Assert.NotNull(Tender.Check(20_000, cash, new(PM.Card, 15_001, null, "A1")));
        Assert.Null(Tender.Check(20_000, cash, new(PM.Card, 15_000, null, "A1")));
        Assert.Null(Tender.Check(20_000, cash, new(PM.Cash, 50_000, null, null)));
    }

    [Fact]
    public void VoidsAndReturnsAreRefused()
    {
        var sale = DiscountedSugar();
        // Reason gives null without a reason. Other needs a non-blank note, which is trimmed and
        // joined after a colon. A named reason with an empty note comes back as is.
        Assert.Null(VoidRules.Reason(null, "note"));
        Assert.Null(VoidRules.Reason("Other", " "));
        Assert.Equal("Other: fell off the counter", VoidRules.Reason("Other", " fell off the counter "));
        Assert.Equal("Test sale", VoidRules.Reason("Test sale", ""));
        // The sale was taken in shift S1. A void is allowed from that shift, refused from another,
        // and refused again once the sale is voided.
        Assert.Null(VoidRules.Problem(sale, "S1"));
        Assert.NotNull(VoidRules.Problem(sale, "S2"));
        Assert.NotNull(VoidRules.Problem(sale with { IsVoided = true }, "S1"));

        var one = new Dictionary<Guid, decimal> { [sale.Lines[0].LineId] = 1 };
        (ReturnRecord? Refund, string? Problem) Try(SaleRecord s, IReadOnlyDictionary<Guid, decimal> q, PM m, string why) =>
            ReturnRules.Build(s, [], q, m, why, Guid.NewGuid(), "S1", "Amina", At);
        // Returns are refused for a voided sale, an empty selection, a blank reason and a card
        // refund of this cash sale.
        Assert.NotNull(Try(sale with { IsVoided = true }, one, PM.Cash, "Torn").Problem);
        Assert.NotNull(Try(sale, new Dictionary<Guid, decimal>(), PM.Cash, "Torn").Problem);
        Assert.NotNull(Try(sale, one, PM.Cash, " ").Problem);
        Assert.NotNull(Try(sale, one, PM.Card, "Torn").Problem);
    }

    [Fact]
    public void MoneyAndTipsAreParsed()
    {
        // ParseMinor accepts thousands commas, surrounding spaces and a minus sign. It refuses
        // null, empty text, decimals and letters.
        Assert.Equal([20_000L, 20_000L, 5_000L, -500L], new[] { "20,000", "20000", " 5000 ", "-500" }.Select(s => MoneyText.ParseMinor(s)!.Value));
        Assert.All(new[] { null, "", "1.5", "abc" }, s => Assert.Null(MoneyText.ParseMinor(s)));
        // Format groups thousands and Plain does not, while Quantity drops trailing zeros.
        Assert.Equal(("-1,500", "20000", "1.5"), (MoneyText.Format(-1_500), MoneyText.Plain(20_000), MoneyText.Quantity(1.500m)));
        // Check returns a problem or null, and an empty entry means no tip, 0.
        Assert.Null(TipRules.Check("", out var none));
        Assert.Equal(0, none);
        Assert.NotNull(TipRules.Check("2.5", out _));
        Assert.NotNull(TipRules.Check("-100", out _));
        Assert.Null(TipRules.Check("2,000", out var tip));
        Assert.Equal(2_000, tip);
        // 10% of 16,650 is 1,665, and FromPercent gives 1,600.
        Assert.Equal(1_600, TipRules.FromPercent(16_650, 10));
    }
}
