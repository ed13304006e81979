// The start: does the ERP host's part for LanneDor. It signs in, opens AR Preferences or an invoice
// through PXGraph.CreateInstance, prints what the screen shows, and acts as the user would.
// Usage: mono Example.exe COMPANY USER ROLES (prefs [reference=GUID] [enabled=true|false] [save]
//        | invoice REFNBR [pick=LINK] [amount=X] [answer=OK|Cancel|Yes|No] [press=ACTION] | probe)
using System;
using System.Linq;
using LanneDor.CloudAuthorization;
using LanneDor.ObdeVo;
using PX.Common;
using PX.Data;
using PX.Objects.AR;

static class Program
{
    static int Main(string[] args)
    {
        PXContext.SignIn(args[0], args[1], args[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        var options = args.Skip(4).Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : "");
        try
        {
            if (args[3] == "probe") Console.WriteLine("Proof key: " + LanneDorUiRequestWriter.CreateExpiredMappingProbe());
            else if (args[3] == "prefs") Preferences(options);
            else Invoice(args[4], options);
            return 0;
        }
        catch (PXException error)
        {
            Console.WriteLine("Error: " + error.Message);
            return 1;
        }
    }

    static void Preferences(System.Collections.Generic.Dictionary<string, string> options)
    {
        var graph = PXGraph.CreateInstance<ARSetupMaint>();
        var row = graph.Setup.Current = graph.Setup.Select().TopFirst;
        if (options.TryGetValue("reference", out var reference))
            graph.Setup.Cache.SetValueExt<LanneDorARSetup.usrDPConnectionReference>(row, reference == "" ? (Guid?)null : Guid.Parse(reference));
        if (options.TryGetValue("enabled", out var enabled)) graph.Setup.Cache.SetValueExt<LanneDorARSetup.usrDPEnabled>(row, bool.Parse(enabled));
        if (options.ContainsKey("save")) { graph.Actions["Save"].Press(); Console.WriteLine("Saved."); }
        foreach (var field in new[] { "UsrDPEnabled", "UsrDPConnectionReference" })
        {
            var visible = PXUIFieldAttribute.IsVisible(graph.Setup.Cache, row, field);
            Console.WriteLine(visible == null ? field + ": not on this screen" : field + " = " + typeof(LanneDorARSetup).GetProperty(field).GetValue(row.GetExtension<LanneDorARSetup>()) +
                " (" + (visible.Value ? "visible" : "hidden") + ", " + (PXUIFieldAttribute.IsEnabled(graph.Setup.Cache, row, field).Value ? "enabled" : "disabled") + ")");
        }
    }

    static void Invoice(string refNbr, System.Collections.Generic.Dictionary<string, string> options)
    {
        var graph = PXGraph.CreateInstance<ARInvoiceEntry>();
        var lanneDor = graph.GetExtension<LanneDorInvoiceEntry>();
        graph.Document.Current = graph.Document.Select().FirstOrDefault(i => i.RefNbr == refNbr) ?? throw new PXException("No invoice " + refNbr + ".");
        Show(graph, lanneDor);
        if (!options.TryGetValue("press", out var press)) return;
        if (options.TryGetValue("pick", out var pick)) lanneDor.LanneDorPayments.Current = lanneDor.LanneDorPayments.Select().First(p => p.CustomerLink == pick);
        graph.Answer = (view, message) =>
        {
            var dialog = view.Cache.Current as LanneDorDialog;
            if (message == null && options.TryGetValue("amount", out var amount)) view.Cache.SetValueExt<LanneDorDialog.amount>(dialog, decimal.Parse(amount));
            Console.WriteLine("Dialog: " + (message ?? $"balance {dialog?.Balance:0.00}, payment amount {dialog?.Amount}") + " -> " + options["answer"]);
            return (WebDialogResult)Enum.Parse(typeof(WebDialogResult), options["answer"]);
        };
        Console.WriteLine("Press " + press);
        try { graph.Actions[press].Press(); }
        catch (PXRedirectToUrlException redirect) { Console.WriteLine("Opens in a new window: " + redirect.Url); return; }
        if (lanneDor.LanneDorOptions.Current?.CustomerLink != null) Console.WriteLine("Customer Payment Link: " + lanneDor.LanneDorOptions.Current.CustomerLink);
        Show(graph, lanneDor);
    }

    static void Show(ARInvoiceEntry graph, LanneDorInvoiceEntry lanneDor)
    {
        var doc = graph.Document.Current;
        Console.WriteLine($"Invoice {doc.RefNbr}: status {doc.Status}, {doc.CuryID} {doc.CuryDocBal:0.00}, released {doc.Released}");
        if (lanneDor == null) { Console.WriteLine("LanneDor is not active in this company."); return; }
        // Selecting the grids loads the status, so they are read before the status message is shown.
        var payments = lanneDor.LanneDorPayments.Select();
        var history = lanneDor.LanneDorHistory.Select();
        Console.WriteLine("LanneDor status: " + lanneDor.LanneDorStatus.Current?.Message);
        Console.WriteLine("Payments:");
        int n = 0;
        foreach (var p in payments)
            Console.WriteLine($"  {++n}. {p.Amount:0.00} {p.Currency} {p.Status} {p.CustomerLink}" + string.Concat(new[] { ("sync", p.SyncState), ("payment", p.PaymentReference),
                ("reversal", p.ReversalState), ("reversal payment", p.ReversalReference), ("credit memo", p.CreditMemoReference), ("error", p.SyncError) }
                .Where(d => d.Item2 != null).Select(d => "; " + d.Item1 + " " + d.Item2)));
        Console.WriteLine("History:");
        foreach (var h in history) Console.WriteLine($"  {h.EventTime:u} {h.Actor} {h.Operation} {h.Result}");
        Console.WriteLine("LanneDor actions:");
        foreach (var name in graph.Workflow.Actions.Keys)
        {
            var action = graph.Actions[name];
            Console.WriteLine($"  {action.DisplayName} [{graph.Workflow.Categories[graph.Workflow.Actions[name]]}]: " +
                (action.Visible && action.InState ? "visible" : "hidden") + ", " + (action.Enabled ? "enabled" : "disabled"));
        }
        var state = graph.Workflow.States.TryGetValue(doc.Status, out var actions) ? actions : null;
        Console.WriteLine("Toolbar: " + string.Join(", ", state?.Where(a => a.Value && graph.Actions[a.Key].Visible).Select(a => graph.Actions[a.Key].DisplayName) ?? new string[0]));
    }
}
