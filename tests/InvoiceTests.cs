using System;
using System.Linq;
using LanneDor.ObdeVo;
using PX.Data;
using PX.Objects.AR;
using Xunit;

/// <summary>The invoice screen's jobs, run against the payment service stand-in.</summary>
public class InvoiceTests
{
    public InvoiceTests() => Sandbox.Setup(true, Sandbox.Connection);

    [Fact]
    public void OpeningAReleasedCadInvoiceLoadsItsStatusOnce()
    {
        var graph = Sandbox.Open("AR000101", "LanneDor Viewer");
        graph.LanneDor().LanneDorHistory.Select();
        graph.Document.Current = graph.Document.Current;
        Assert.Equal("LanneDor status loaded.", graph.LanneDor().LanneDorStatus.Current.Message);
        graph.Press("RefreshLanneDorStatus");
        Assert.Single(graph.LanneDor().LanneDorHistory.Select(), h => h.Actor == graph.Accessinfo.UserName && h.Operation == "status");
    }

    [Fact]
    public void NoStatusIsLoadedForAnotherCurrencyAnUnreleasedInvoiceOrWithoutARole()
    {
        Assert.Null(Sandbox.Open("AR000104", "LanneDor Viewer").LanneDor().LanneDorStatus.Current);
        Assert.Null(Sandbox.Open("AR000105", "LanneDor Viewer").LanneDor().LanneDorStatus.Current);
        Assert.Null(Sandbox.Open("AR000101").LanneDor().LanneDorStatus.Current);
    }

    [Fact]
    public void RefreshAfterAFailedLoadShowsTheStatusAgain()
    {
        Sandbox.Setup(true, Guid.NewGuid());
        var graph = Sandbox.Open("AR000101", Sandbox.AllRoles);
        Assert.Equal("LanneDor status unavailable (UNKNOWN_CONNECTION). Refresh LanneDor Status before payment actions.", graph.LanneDor().LanneDorStatus.Current.Message);
        Assert.Empty(graph.LanneDor().LanneDorHistory.Select());
        Assert.False(graph.Actions["GenerateLanneDorLink"].Enabled);
        Assert.Throws<PXException>(() => graph.Press("RefundLanneDor"));
        Sandbox.Setup(true, Sandbox.Connection);
        PX.Common.PXContext.SignIn(Sandbox.Company, graph.Accessinfo.UserName, Sandbox.AllRoles);
        graph.Press("RefreshLanneDorStatus");
        Assert.Equal("LanneDor status loaded.", graph.LanneDor().LanneDorStatus.Current.Message);
        Assert.NotEmpty(graph.LanneDor().LanneDorHistory.Select());
        Assert.True(graph.Actions["GenerateLanneDorLink"].Enabled);
    }

    [Fact]
    public void GenerateMakesALinkForTheAmountTheUserEnters()
    {
        var graph = Sandbox.Open("AR000101", "LanneDor Payments");
        var url = graph.Generate(5.25m);
        Assert.StartsWith("https://pay.checkout.example/acumatica/invoices/", url);
        var row = graph.LanneDor().LanneDorPayments.Select().Single(p => p.CustomerLink == url);
        Assert.Equal((5.25m, "CAD", "preview"), (row.Amount, row.Currency, row.Status));
        Assert.Equal(250m, graph.LanneDor().LanneDorOptions.Current.Balance);
    }

    [Fact]
    public void GenerateRefusesAnAmountAboveTheBalanceOrWithThreeDecimalsAndSendsNothingOnCancel()
    {
        var graph = Sandbox.Open("AR000101", "LanneDor Payments");
        int links = graph.LanneDor().LanneDorPayments.Select().Count;
        Assert.Throws<PXException>(() => graph.Generate(250.01m));
        Assert.Throws<PXException>(() => graph.Generate(10.005m));
        graph.Replies(5m, WebDialogResult.Cancel);
        graph.Press("GenerateLanneDorLink");
        graph.Press("RefreshLanneDorStatus");
        Assert.Equal(links, graph.LanneDor().LanneDorPayments.Select().Count);
    }

    [Fact]
    public void AmountMinorConvertsExactAmountsUpToTheBalance()
    {
        Assert.Equal(1050, LanneDorUiProtocol.AmountMinor(10.50m, 10.50m));
        Assert.Throws<ArgumentOutOfRangeException>(() => LanneDorUiProtocol.AmountMinor(0m, 10m));
        Assert.Throws<ArgumentOutOfRangeException>(() => LanneDorUiProtocol.AmountMinor(10.51m, 10.50m));
        Assert.Throws<ArgumentOutOfRangeException>(() => LanneDorUiProtocol.AmountMinor(1.005m, 10m));
    }

    [Fact]
    public void PayOpensTheSelectedPreviewLinkOrANewOneInANewWindow()
    {
        var graph = Sandbox.Open("AR000101", "LanneDor Payments");
        var url = graph.Generate(2m);
        graph.Pick(url);
        var redirect = Assert.Throws<PXRedirectToUrlException>(() => graph.Press("PayWithLanneDor"));
        Assert.Equal((url, PXBaseRedirectException.WindowMode.NewWindow), (redirect.Url, redirect.Mode));
        graph = Sandbox.Open("AR000101", "LanneDor Payments");
        graph.Replies(3m, WebDialogResult.OK);
        var fresh = Assert.Throws<PXRedirectToUrlException>(() => graph.Press("PayWithLanneDor")).Url;
        Assert.NotEqual(url, fresh);
        Assert.Equal(3m, graph.LanneDor().LanneDorPayments.Select().Single(p => p.CustomerLink == fresh).Amount);
    }

    [Fact]
    public void RetryMakesANewLinkForADeclinedPaymentOnly()
    {
        var graph = Sandbox.Open("AR000101", "LanneDor Payments");
        var url = graph.Generate(4m);
        graph.Pick(url);
        Assert.StartsWith("Select a declined LanneDor payment.", Assert.Throws<PXException>(() => graph.Press("RetryDeclinedLanneDor")).Message);
        Sandbox.Customer(url, "decline");
        graph.Press("RetryDeclinedLanneDor");
        var retry = graph.LanneDor().LanneDorOptions.Current.CustomerLink;
        Assert.NotEqual(url, retry);
        Assert.Equal((4m, "preview"), graph.LanneDor().LanneDorPayments.Select().Where(p => p.CustomerLink == retry).Select(p => (p.Amount, p.Status)).Single());
    }

    [Fact]
    public void RefundReversesASyncedCadOnePaymentOnlyAfterYes()
    {
        var graph = Sandbox.PaidPayment();
        graph.Replies(null, WebDialogResult.No);
        graph.Press("RefundLanneDor");
        Assert.Null(graph.LanneDor().LanneDorPayments.Current.ReversalState);
        Assert.DoesNotContain(graph.LanneDor().LanneDorHistory.Select(), h => h.Actor == graph.Accessinfo.UserName && h.Operation == "refund");
        graph.Replies(null, WebDialogResult.Yes);
        graph.Press("RefundLanneDor");
        var row = graph.LanneDor().LanneDorPayments.Current;
        Assert.Equal("refunded", row.ReversalState);
        Assert.StartsWith("CRM", row.CreditMemoReference);
        Assert.Equal("LanneDor: PAYMENT_NOT_REVERSIBLE", Assert.Throws<PXException>(() => graph.Press("VoidLanneDor")).Message);
    }

    [Fact]
    public void VoidReversesASyncedCadOnePayment()
    {
        var graph = Sandbox.PaidPayment();
        graph.Replies(null, WebDialogResult.Yes);
        graph.Press("VoidLanneDor");
        Assert.Equal("voided", graph.LanneDor().LanneDorPayments.Current.ReversalState);
    }

    [Fact]
    public void ActionsFollowRolesSetupStatusAndWorkflowState()
    {
        var viewer = Sandbox.Open("AR000101", "LanneDor Viewer");
        Assert.Equal(new[] { "RefreshLanneDorStatus" }, viewer.Actions.Values.Where(a => a.Visible && a.Name.Contains("LanneDor")).Select(a => a.Name));
        var payments = Sandbox.Open("AR000101", "LanneDor Payments", "LanneDor Voids");
        Assert.True(payments.Actions["VoidLanneDor"].Visible && payments.Actions["GenerateLanneDorLink"].Enabled);
        Assert.False(payments.Actions["RefundLanneDor"].Visible);
        Assert.Throws<PXException>(() => payments.Press("RefundLanneDor"));
        var closed = Sandbox.Open("AR000103", Sandbox.AllRoles);
        Assert.True(closed.Actions["RefundLanneDor"].Enabled && closed.Actions["RefundLanneDor"].InState);
        Assert.False(closed.Actions["GenerateLanneDorLink"].Enabled || closed.Actions["PayWithLanneDor"].InState);
        Sandbox.Setup(false, Sandbox.Connection);
        var off = Sandbox.Open("AR000101", Sandbox.AllRoles);
        Assert.True(off.Actions["RefreshLanneDorStatus"].Enabled);
        Assert.False(off.Actions["GenerateLanneDorLink"].Enabled || off.Actions["VoidLanneDor"].Enabled);
    }

    [Fact]
    public void WorkflowOffersSixActionsOnOpenInvoicesAndThreeOnClosedOnes()
    {
        var workflow = Sandbox.Open("AR000101", "LanneDor Viewer").Workflow;
        Assert.Equal("LanneDor", workflow.Categories["LanneDorSandbox"]);
        Assert.All(workflow.Actions.Values, category => Assert.Equal("LanneDorSandbox", category));
        Assert.Equal(new[] { "GenerateLanneDorLink", "PayWithLanneDor", "RefreshLanneDorStatus", "RetryDeclinedLanneDor", "RefundLanneDor", "VoidLanneDor" }, workflow.States["N"].Keys);
        Assert.Equal(new[] { "GenerateLanneDorLink" }, workflow.States["N"].Where(a => a.Value).Select(a => a.Key));
        Assert.Equal(new[] { "RefreshLanneDorStatus", "RefundLanneDor", "VoidLanneDor" }, workflow.States["C"].Keys);
    }
}
