using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PX.Data;
using PX.Common;
using PX.Objects.AR;

namespace LanneDor.ObdeVo
{
    public class LanneDorInvoiceEntry : PXGraphExtension<ARInvoiceEntry>
    {
        const string Tenant = "CHT Sandbox";
        const string ApiPath = "/acumatica/ui/execute-reference";
        public PXFilter<LanneDorDialog> LanneDorOptions;
        public PXSelect<LanneDorPaymentRow> LanneDorPayments;
        public PXSelect<LanneDorAuditRow> LanneDorHistory;
        Guid? displayedInvoice;
        /// <summary>
        /// statusAttempted allows only one automatic status load per displayed invoice, so the view
        /// delegates do not call the remote service on every refresh. statusLoading blocks re-entry
        /// while a load is running, because the load itself refreshes the views and updates action
        /// state.
        /// </summary>
        bool statusLoaded, statusAttempted, statusLoading;

        public static bool IsActive() { return PXAccess.GetCompanyName() == Tenant; }
        LanneDorARSetup Settings()
        {
            var setup = PXSelect<ARSetup>.Select(Base).TopFirst;
            return setup == null ? null : setup.GetExtension<LanneDorARSetup>();
        }
        public PXFilter<LanneDorStatusInfo> LanneDorStatus;
        void SetStatusMessage(string message) { (LanneDorStatus.Current ?? LanneDorStatus.Insert()).Message = message; }

        void EnsureStatus()
        {
            var doc = Base.Document.Current;
            // The automatic load runs only for a released CAD invoice, for a user with a LanneDor
            // role, and only when the workflow is enabled in setup.
            if (statusAttempted || statusLoading || doc == null || doc.Released != true || doc.DocType != "INV" || doc.CuryID != "CAD" || !CanView()) return;
            var settings = Settings();
            if (settings?.UsrDPEnabled != true) return;
            TryLoadStatus(doc);
        }

        void StatusFailed(ARInvoice doc, Exception error)
        {
            statusLoaded = false;
            payments.Clear();
            history.Clear();
            LanneDorPayments.View.RequestRefresh();
            LanneDorHistory.View.RequestRefresh();
            GenerateLanneDorLink.SetEnabled(false);
            PayWithLanneDor.SetEnabled(false);
            RetryDeclinedLanneDor.SetEnabled(false);
            RefundLanneDor.SetEnabled(false);
            VoidLanneDor.SetEnabled(false);
            // Only a message carrying the "LanneDor: " prefix from Execute yields a server code.
            // Any other exception is reported as STATUS_UNAVAILABLE.
            string code = (error.Message ?? "").StartsWith("LanneDor: ", StringComparison.Ordinal) ? error.Message.Substring("LanneDor: ".Length) : "STATUS_UNAVAILABLE";
            // The shown code is limited to 1 to 80 characters of A-Z, digits and underscore.
            // Anything else is replaced by the generic code.
            if (code.Length == 0 || code.Length > 80 || code.Any(c => !char.IsUpper(c) && !char.IsDigit(c) && c != '_')) code = "STATUS_UNAVAILABLE";
            SetStatusMessage("LanneDor status unavailable (" + code + "). Refresh LanneDor Status before payment actions.");
            SetActionState(doc);
        }

        bool TryLoadStatus(ARInvoice doc)
        {
            if (statusLoading) return false;
            statusAttempted = true;
            statusLoading = true;
            try { return LanneDorStatusSafety.TryLoad(() => LoadStatus(doc), error => StatusFailed(doc, error)); }
            finally { statusLoading = false; }
        }
        JObject RequireFreshStatus(ARInvoice doc)
        {
            statusAttempted = true;
            statusLoading = true;
            try { return LoadStatus(doc); }
            catch (Exception error)
            {
                // Rethrowing inside TryLoad sends the failure through the same StatusFailed
                // handling as a background load, so the grids are cleared and actions disabled.
                // The PXException that follows then stops the calling action.
                LanneDorStatusSafety.TryLoad(() => { throw error; }, failed => StatusFailed(doc, failed));
                throw new PXException("LanneDor status is unavailable. Refresh status before payment actions.");
            }
            finally { statusLoading = false; }
        }

        protected virtual IEnumerable lanneDorPayments()
        {
            EnsureStatus();
            return payments;
        }
        protected virtual IEnumerable lanneDorHistory()
        {
            EnsureStatus();
            return history;
        }

        string[] Roles() { return new[] { "LanneDor Viewer", "LanneDor Payments", "LanneDor Refunds", "LanneDor Voids" }.Where(r => PXContext.PXIdentity.AuthUser?.IsInRole(r) ?? false).ToArray(); }
        bool Allowed(string role) { return Roles().Contains(role); }
        bool CanView() { return new[] { "LanneDor Viewer", "LanneDor Payments", "LanneDor Refunds", "LanneDor Voids" }.Any(Allowed); }
        ARInvoice RequireInvoice(string role = null, bool requireWorkflow = true)
        {
            // The company is checked here too, not only in IsActive. Any LanneDor role allows
            // viewing, and the specific role is required when one is given.
            if (PXAccess.GetCompanyName() != Tenant || !CanView() || (role != null && !Allowed(role))) throw new PXException("LanneDor permission denied.");
            var settings = Settings();
            if (requireWorkflow && settings?.UsrDPEnabled != true) throw new PXException("LanneDor sandbox workflow is not configured.");
            var doc = Base.Document.Current;
            // NoteID is required because it is sent as invoiceId.
            if (doc == null || doc.DocType != "INV" || !doc.NoteID.HasValue || doc.Released != true || doc.CuryID != "CAD") throw new PXException("Select a saved, released CAD invoice.");
            return doc;
        }
        JObject Execute(string operation, ARInvoice doc, string key = null, long? amount = null, Guid? link = null)
        {
            var settings = Settings();
            JObject req = new JObject { ["tenant"] = Tenant, ["actorId"] = Base.Accessinfo.UserID.ToString(), ["actorName"] = Base.Accessinfo.UserName, ["roles"] = new JArray(Roles()), ["operation"] = operation, ["invoiceId"] = doc.NoteID.Value.ToString(), ["invoiceReference"] = doc.RefNbr };
            if (key != null) req["requestKey"] = key;
            if (amount != null) req["amountMinor"] = amount.Value;
            if (link != null) req["paymentLinkId"] = link.Value.ToString();
            // The request is built first but sent only if a connection reference exists.
            if (!settings.UsrDPConnectionReference.HasValue) throw new PXException("LanneDor connection reference is not configured.");
            var requestId = LanneDor.CloudAuthorization.LanneDorUiRequestWriter.Create(settings.UsrDPConnectionReference.Value, req);
            var payload = JsonConvert.SerializeObject(new Dictionary<string, string> { ["connectionToken"] = settings.UsrDPConnectionReference.Value.ToString(), ["requestId"] = requestId.ToString() });
            // Redirects are not followed, so a 3xx response is not success and goes through the
            // error path below.
            using (var handler = new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false })
            using (var client = new System.Net.Http.HttpClient(handler) { Timeout = TimeSpan.FromSeconds(45) })
            using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, "https://pay.checkout.example" + ApiPath) { Content = new System.Net.Http.StringContent(payload, System.Text.Encoding.UTF8, "application/json") })
            {
                System.Net.Http.HttpResponseMessage response;
                try { response = client.SendAsync(request).GetAwaiter().GetResult(); }
                catch { throw new PXException("LanneDor result unconfirmed. Refresh status before retrying the same action."); }
                using (response)
                {
                    JObject body;
                    try { body = JObject.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult()); }
                    catch { throw new PXException("LanneDor returned an unreadable result. Refresh status before retrying."); }
                    // A request fails unless the HTTP status is a success and "ok" is exactly
                    // true. A missing "ok" counts as failure.
                    if (!response.IsSuccessStatusCode || (bool?)body["ok"] != true)
                    {
                        string code = (string)body["error"];
                        // A server error code is accepted only if it has at most 100 uppercase
                        // letters, digits or underscores. A missing or other code becomes
                        // UI_REQUEST_UNCONFIRMED.
                        if (code == null || code.Length > 100 || code.Any(c => !char.IsUpper(c) && !char.IsDigit(c) && c != '_')) code = "UI_REQUEST_UNCONFIRMED";
                        throw new PXException("LanneDor: " + code);
                    }
                    return (JObject)body["data"];
                }
            }
        }
        protected virtual void _(Events.RowSelected<ARInvoice> e)
        {
            var row = e.Row;
            // Switching to another invoice, or to none, discards the loaded rows and resets both
            // flags. This lets the new invoice load its status once.
            if (displayedInvoice != row?.NoteID)
            {
                displayedInvoice = row?.NoteID;
                statusLoaded = false;
                statusAttempted = false;
                payments.Clear();
                history.Clear();
                LanneDorPayments.View.RequestRefresh();
                LanneDorHistory.View.RequestRefresh();
            }
            SetActionState(row);
        }
        void SetActionState(ARInvoice doc)
        {
            var active = doc != null && CanView() && PXAccess.GetCompanyName() == Tenant;
            bool configured = active && Settings()?.UsrDPEnabled == true;
            // Generate and Pay also need an open invoice with a positive balance. Retry, refund
            // and void pass true for that condition, so they depend only on configuration, loaded
            // status and role.
            bool fresh = LanneDorStatusSafety.CanMutate(configured, statusLoaded, Allowed("LanneDor Payments"), doc != null && doc.Released == true && doc.DocType == "INV" && doc.CuryID == "CAD" && doc.OpenDoc == true && (doc.CuryDocBal ?? 0) > 0);
            GenerateLanneDorLink.SetVisible(active && Allowed("LanneDor Payments"));
            PayWithLanneDor.SetVisible(active && Allowed("LanneDor Payments"));
            RefreshLanneDorStatus.SetVisible(active);
            RetryDeclinedLanneDor.SetVisible(active && Allowed("LanneDor Payments"));
            RefundLanneDor.SetVisible(active && Allowed("LanneDor Refunds"));
            VoidLanneDor.SetVisible(active && Allowed("LanneDor Voids"));
            GenerateLanneDorLink.SetEnabled(fresh);
            PayWithLanneDor.SetEnabled(fresh);
            RefreshLanneDorStatus.SetEnabled(active);
            RetryDeclinedLanneDor.SetEnabled(LanneDorStatusSafety.CanMutate(configured, statusLoaded, Allowed("LanneDor Payments"), true));
            RefundLanneDor.SetEnabled(LanneDorStatusSafety.CanMutate(configured, statusLoaded, Allowed("LanneDor Refunds"), true));
            VoidLanneDor.SetEnabled(LanneDorStatusSafety.CanMutate(configured, statusLoaded, Allowed("LanneDor Voids"), true));
            // Both grids only show server data, so the rows can never be edited in the UI.
            LanneDorPayments.Cache.AllowInsert = LanneDorPayments.Cache.AllowUpdate = LanneDorPayments.Cache.AllowDelete = false;
            LanneDorHistory.Cache.AllowInsert = LanneDorHistory.Cache.AllowUpdate = LanneDorHistory.Cache.AllowDelete = false;
        }
        protected virtual void _(Events.FieldUpdated<LanneDorDialog, LanneDorDialog.amount> e)
        { if (e.Row != null) e.Row.RequestKey = "acui-" + Guid.NewGuid().ToString("N"); }
        string Generate()
        {
            var doc = RequireInvoice("LanneDor Payments");
            var fresh = RequireFreshStatus(doc);
            // balanceMinor is in cents. For example, 12345 becomes a Balance of 123.45.
            long balance = (long)fresh["invoice"]["balanceMinor"];
            var options = LanneDorOptions.Current ?? LanneDorOptions.Insert();
            // A dialog left over from another invoice is reset to this invoice's full balance,
            // with a new key.
            if (options.InvoiceID != doc.NoteID) { options.InvoiceID = doc.NoteID; options.Amount = balance / 100m; options.RequestKey = "acui-" + Guid.NewGuid().ToString("N"); options.CustomerLink = null; options.LastPaymentLinkID = null; }
            // Once the last link is synced, the next link must not reuse its key or amount. The
            // dialog is reset to the current balance.
            if (options.LastPaymentLinkID != null && ((JArray)fresh["payments"]).Any(p =>
                (Guid?)p["payment_link_id"] == options.LastPaymentLinkID && (string)p["sync_state"] == "synced"))
            { options.RequestKey = "acui-" + Guid.NewGuid().ToString("N"); options.LastPaymentLinkID = null; options.Amount = balance / 100m; options.CustomerLink = null; }
            options.Balance = balance / 100m;
            if (LanneDorOptions.AskExt() != WebDialogResult.OK) return null;
            decimal amount = options.Amount ?? 0;
            // The amount must be above zero, no more than the balance, and have at most two
            // decimals. For example, 10.005 is rejected and 10.00 is accepted.
            if (amount <= 0 || amount > options.Balance || decimal.Round(amount, 2) != amount) throw new PXException("Enter an amount above zero and no greater than the outstanding balance.");
            if (string.IsNullOrEmpty(options.RequestKey)) options.RequestKey = "acui-" + Guid.NewGuid().ToString("N");
            var result = Execute("link", doc, options.RequestKey, LanneDorUiProtocol.AmountMinor(amount, options.Balance.Value));
            var url = (string)result["link"]["url"];
            // Only a URL under the expected checkout path is stored or returned.
            if (url == null || !url.StartsWith("https://pay.checkout.example/acumatica/invoices/", StringComparison.Ordinal)) throw new PXException("LanneDor checkout URL could not be verified.");
            options.CustomerLink = url; options.LastPaymentLinkID = (Guid?)result["link"]["paymentLinkId"];
            // The link was already created, and a failed reload only changes the status message
            // and grids.
            TryLoadStatus(doc);
            return url;
        }
        JObject LoadStatus(ARInvoice doc)
        {
            var result = Execute("status", doc);
            payments.Clear();
            history.Clear();
            // This is set before rows are parsed. If parsing throws, TryLoadStatus routes the
            // error to StatusFailed, which clears the flag again.
            statusLoaded = true;
            displayedInvoice = doc.NoteID;
            foreach (JObject p in (JArray)result["payments"])
            {
                payments.Add(new LanneDorPaymentRow
                {
                    PaymentLinkID = (Guid?)p["payment_link_id"], Amount = (long)p["amount_minor"] / 100m, Currency = (string)p["currency"], Status = (string)p["payment_status"],
                    ProviderReference = (string)p["provider_reference"], PaymentReference = (string)p["acumatica_payment_reference"], SyncState = (string)p["sync_state"],
                    SyncError = p["reversal_error"]?.Type != JTokenType.Null ? (string)p["reversal_error"] : (string)p["sync_error"], ReversalState = (string)p["reversal_state"], ReversalProviderReference = (string)p["reversal_provider_reference"],
                    ReversalReference = (string)p["reversal_payment_reference"], CreditMemoReference = (string)p["credit_memo_reference"], CustomerLink = (string)p["url"]
                });
            }
            // Audit rows are numbered from 1 in the order the server returns them.
            int rowID = 0;
            foreach (JObject h in (JArray)result["history"])
                history.Add(new LanneDorAuditRow { RowID = ++rowID, Actor = (string)h["actor_name"], Operation = (string)h["operation"], Result = (string)h["result_code"], EventTime = ((DateTime)h["created_at"]).ToUniversalTime() });
            SetStatusMessage("LanneDor status loaded.");
            SetActionState(doc);
            LanneDorPayments.View.RequestRefresh();
            LanneDorHistory.View.RequestRefresh();
            return result;
        }
        [PXUIField(DisplayName = "Generate Payment Link", MapViewRights = PXCacheRights.Select, MapEnableRights = PXCacheRights.Update)]
        [PXButton(CommitChanges = true)]
        protected virtual IEnumerable generateLanneDorLink(PXAdapter adapter) { Generate(); return adapter.Get(); }
        [PXUIField(DisplayName = "Pay with LanneDor", MapViewRights = PXCacheRights.Select, MapEnableRights = PXCacheRights.Update)]
        [PXButton(CommitChanges = true)]
        protected virtual IEnumerable payWithLanneDor(PXAdapter adapter)
        {
            // Status is reloaded before any branch, so the selected row's Status reflects the
            // server.
            RequireFreshStatus(RequireInvoice("LanneDor Payments"));
            var current = LanneDorPayments.Current;
            // An existing preview or pending row reuses its link. Otherwise a new link is
            // generated, which returns null if the dialog is cancelled.
            var url = current != null && (current.Status == "preview" || current.Status == "pending") ? current.CustomerLink : Generate();
            if (url != null)
            {
                Uri checkoutUrl;
                Guid checkoutID;
                // The URL must be absolute https on the default port at pay.checkout.example, with
                // no query or fragment, and its path must end in a GUID after
                // /acumatica/invoices/.
                if (!Uri.TryCreate(url, UriKind.Absolute, out checkoutUrl) || checkoutUrl.Scheme != "https" || checkoutUrl.Host != "pay.checkout.example" || !checkoutUrl.IsDefaultPort ||
                    checkoutUrl.Query.Length != 0 || checkoutUrl.Fragment.Length != 0 || !checkoutUrl.AbsolutePath.StartsWith("/acumatica/invoices/", StringComparison.Ordinal) ||
                    !Guid.TryParse(checkoutUrl.AbsolutePath.Substring("/acumatica/invoices/".Length), out checkoutID))
                    throw new PXException("LanneDor checkout URL could not be verified.");
                throw new PXRedirectToUrlException(url, PXBaseRedirectException.WindowMode.NewWindow, "LanneDor sandbox checkout");
            }
            return adapter.Get();
        }
        [PXUIField(DisplayName = "Refresh LanneDor Status", MapViewRights = PXCacheRights.Select, MapEnableRights = PXCacheRights.Select)]
        [PXButton]
        protected virtual IEnumerable refreshLanneDorStatus(PXAdapter adapter) { TryLoadStatus(RequireInvoice(requireWorkflow: false)); return adapter.Get(); }
        [PXUIField(DisplayName = "Retry Declined LanneDor", MapViewRights = PXCacheRights.Select, MapEnableRights = PXCacheRights.Update)]
        [PXButton(CommitChanges = true)]
        protected virtual IEnumerable retryDeclinedLanneDor(PXAdapter adapter)
        {
            var doc = RequireInvoice("LanneDor Payments");
            RequireFreshStatus(doc);
            var selected = LanneDorPayments.Current;
            // Only a row the server reports as "failed" can be retried.
            if (selected == null || selected.PaymentLinkID == null || selected.Status != "failed") throw new PXException("Select a declined LanneDor payment. The server must verify the decline before a new link can be reserved.");
            // The key comes from the link ID, so repeating a retry for the same payment sends the
            // same key.
            var result = Execute("retry", doc, "acui-retry-" + selected.PaymentLinkID.Value.ToString("N"), link: selected.PaymentLinkID);
            var options = LanneDorOptions.Current ?? LanneDorOptions.Insert();
            options.InvoiceID = doc.NoteID; options.CustomerLink = (string)result["link"]["url"]; options.LastPaymentLinkID = (Guid?)result["link"]["paymentLinkId"];
            TryLoadStatus(doc);
            return adapter.Get();
        }
        void Reverse(string kind)
        {
            var doc = RequireInvoice(kind == "refund" ? "LanneDor Refunds" : "LanneDor Voids");
            RequireFreshStatus(doc);
            var selected = LanneDorPayments.Current;
            if (selected?.PaymentLinkID == null) throw new PXException("Select a payment in the LanneDor tab.");
            // An Amount of 1 means 1.00 CAD, because amounts are converted from minor units.
            if (selected.Amount != 1 || selected.Currency != "CAD" || selected.SyncState != "synced") throw new PXException("Only a fully reconciled CAD 1.00 sandbox payment is currently supported.");
            // Answering No leaves everything unchanged, and nothing is sent.
            if (Base.Document.Ask("LanneDor Sandbox", "Confirm " + kind + " of the selected CAD 1.00 payment?", MessageButtons.YesNo) != WebDialogResult.Yes) return;
            // The key depends only on the operation and the link, so a repeated refund or void of
            // the same payment reuses it.
            var key = "acui-" + kind + "-" + selected.PaymentLinkID.Value.ToString("N");
            Execute(kind, doc, key, link: selected.PaymentLinkID); TryLoadStatus(doc);
        }
        [PXUIField(DisplayName = "Refund LanneDor", MapViewRights = PXCacheRights.Select, MapEnableRights = PXCacheRights.Update)]
        [PXButton(CommitChanges = true)]
        protected virtual IEnumerable refundLanneDor(PXAdapter adapter) { Reverse("refund"); return adapter.Get(); }
        [PXUIField(DisplayName = "Void LanneDor", MapViewRights = PXCacheRights.Select, MapEnableRights = PXCacheRights.Update)]
        [PXButton(CommitChanges = true)]
        protected virtual IEnumerable voidLanneDor(PXAdapter adapter) { Reverse("void"); return adapter.Get(); }
        readonly List<LanneDorPaymentRow> payments = new List<LanneDorPaymentRow>();
        readonly List<LanneDorAuditRow> history = new List<LanneDorAuditRow>();
        public PXAction<ARInvoice> GenerateLanneDorLink;
        public PXAction<ARInvoice> PayWithLanneDor;
        public PXAction<ARInvoice> RefreshLanneDorStatus;
        public PXAction<ARInvoice> RetryDeclinedLanneDor;
        public PXAction<ARInvoice> RefundLanneDor;
        public PXAction<ARInvoice> VoidLanneDor;
    }
}
