using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using LanneDor.ObdeVo;
using MySqlConnector;
using PX.Common;
using PX.Data;
using PX.Objects.AR;
using Xunit;

// The tests share one database and one payment service stand-in (stubs/start.sh starts both).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Does the host's and the user's part for the tests, as the example does.</summary>
static class Sandbox
{
    public const string Company = "CHT Sandbox";
    /// <summary>The connection reference that the payment service stand-in serves.</summary>
    public static readonly Guid Connection = Guid.Parse(Environment.GetEnvironmentVariable("LANNEDOR_CONNECTION") ?? "5d1c3f6e-9a47-4b2e-8c11-2f0e7a9b4d63");
    public static readonly string[] AllRoles = { "LanneDor Payments", "LanneDor Refunds", "LanneDor Voids" };

    /// <summary>AR Preferences as the setup user saves them.</summary>
    public static void Setup(bool enabled, Guid? reference)
    {
        PXContext.SignIn(Company, "admin", "LanneDor Setup");
        var graph = PXGraph.CreateInstance<ARSetupMaint>();
        var row = graph.Setup.Current = graph.Setup.Select().TopFirst;
        graph.Setup.Cache.SetValueExt<LanneDorARSetup.usrDPConnectionReference>(row, reference);
        graph.Setup.Cache.SetValueExt<LanneDorARSetup.usrDPEnabled>(row, enabled);
        graph.Actions["Save"].Press();
    }

    /// <summary>Opens an invoice as a new user with the roles; the screen shows its grids.</summary>
    public static ARInvoiceEntry Open(string refNbr, params string[] roles)
    {
        PXContext.SignIn(Company, "user-" + Guid.NewGuid().ToString("N").Substring(0, 8), roles);
        var graph = PXGraph.CreateInstance<ARInvoiceEntry>();
        graph.Document.Current = graph.Document.Select().First(i => i.RefNbr == refNbr);
        graph.LanneDor()?.LanneDorPayments.Select();
        return graph;
    }

    public static LanneDorInvoiceEntry LanneDor(this ARInvoiceEntry graph) => graph.GetExtension<LanneDorInvoiceEntry>();
    public static IEnumerable<object> Press(this ARInvoiceEntry graph, string action) => graph.Actions[action].Press().Cast<object>();

    /// <summary>The user's answers: the payment amount (null keeps the offered one) and the dialog's button.</summary>
    public static void Replies(this ARInvoiceEntry graph, decimal? amount, WebDialogResult answer) => graph.Answer = (view, message) =>
    {
        if (message == null && amount != null) view.Cache.SetValueExt<LanneDorDialog.amount>(view.Cache.Current, amount);
        return answer;
    };

    public static string Generate(this ARInvoiceEntry graph, decimal? amount)
    {
        graph.Replies(amount, WebDialogResult.OK);
        graph.Press("GenerateLanneDorLink");
        return graph.LanneDor().LanneDorOptions.Current.CustomerLink;
    }

    public static LanneDorPaymentRow Pick(this ARInvoiceEntry graph, string url) =>
        graph.LanneDor().LanneDorPayments.Current = graph.LanneDor().LanneDorPayments.Select().First(p => p.CustomerLink == url);

    /// <summary>The customer's side: approves or declines on the checkout page.</summary>
    public static void Customer(string url, string decision)
    {
        using (var client = new HttpClient())
            client.PostAsync(url, new FormUrlEncodedContent(new Dictionary<string, string> { ["decision"] = decision })).Result.EnsureSuccessStatusCode();
    }

    /// <summary>A paid, synced CAD 1.00 payment on AR000102, picked on a screen of a user with every role.</summary>
    public static ARInvoiceEntry PaidPayment()
    {
        Setup(true, Connection);
        var url = Open("AR000102", AllRoles).Generate(null);
        Customer(url, "approve");
        var graph = Open("AR000102", AllRoles);
        graph.Pick(url);
        return graph;
    }

    public static object Scalar(string sql, object value)
    {
        using (var connection = new MySqlConnection(PXDatabase.ConnectionString))
        {
            connection.Open();
            var command = new MySqlCommand(sql, connection);
            command.Parameters.AddWithValue("@p", value);
            return command.ExecuteScalar();
        }
    }
}
