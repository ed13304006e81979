// A small working replacement for the LanneDor payment service at pay.checkout.example. It runs each
// authorized UI request on the LanneDorUiRequest row that the ERP stored in the tenant's database, and
// keeps its own payments and history in memory. /acumatica/invoices/{id} is the customer's checkout page.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using MySqlConnector;

var database = Environment.GetEnvironmentVariable("LANNEDOR_DB") ?? "Server=localhost;Database=lannedor;User ID=lannedor;Password=lannedor";
// The one connection reference this service serves.
var served = Guid.Parse(Environment.GetEnvironmentVariable("LANNEDOR_CONNECTION") ?? "5d1c3f6e-9a47-4b2e-8c11-2f0e7a9b4d63");
var payments = new List<Payment>();
var history = new List<(Guid Invoice, JsonObject Row)>();
var used = new HashSet<Guid>();
var snake = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
int references = 0;

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/acumatica/ui/execute-reference", (JsonObject body) =>
{
    if (!Guid.TryParse((string?)body["connectionToken"], out var token) || !Guid.TryParse((string?)body["requestId"], out var requestId))
        return Fail(400, "INVALID_REQUEST");
    if (token != served) return Fail(403, "UNKNOWN_CONNECTION");
    using var connection = new MySqlConnection(database);
    connection.Open();
    var read = new MySqlCommand("SELECT ConnectionReference, TenantLogin, ExpiresAtUtc, Payload FROM LanneDorUiRequest WHERE RequestID = @id", connection);
    read.Parameters.AddWithValue("@id", requestId);
    Guid reference; string tenant; DateTime expires; JsonNode payload;
    using (var row = read.ExecuteReader())
    {
        if (!row.Read()) return Fail(404, "UNKNOWN_REQUEST");
        (reference, tenant, expires, payload) = (row.GetGuid(0), row.GetString(1), row.GetDateTime(2), JsonNode.Parse(row.GetString(3))!);
    }
    if (reference != token) return Fail(403, "CONNECTION_MISMATCH");
    if (expires <= DateTime.UtcNow) return Fail(410, "REQUEST_EXPIRED");
    lock (payments)
    {
        if (!used.Add(requestId)) return Fail(409, "REQUEST_REUSED");
        var operation = (string?)payload["operation"];
        if (!Guid.TryParse((string?)payload["invoiceId"], out var invoice)) return Fail(400, "INVALID_REQUEST");
        var find = new MySqlCommand("SELECT CuryDocBal, CuryID FROM ARInvoice WHERE NoteID = @id AND CompanyName = @tenant", connection);
        find.Parameters.AddWithValue("@id", invoice);
        find.Parameters.AddWithValue("@tenant", tenant);
        long documentBalance; string currency;
        using (var row = find.ExecuteReader())
        {
            if (!row.Read()) return Fail(404, "UNKNOWN_INVOICE");
            (documentBalance, currency) = ((long)(row.GetDecimal(0) * 100), row.GetString(1));
        }
        var (status, code, data) = Run(operation, payload, invoice, documentBalance - Paid(invoice), currency);
        history.Add((invoice, new JsonObject
        {
            ["actor_name"] = (string?)payload["actorName"], ["operation"] = operation, ["result_code"] = code ?? "OK",
            ["created_at"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
        }));
        return code == null ? Results.Json(new JsonObject { ["ok"] = true, ["data"] = data }) : Fail(status, code);
    }
});

// The customer's side: the page shows the amount and opens the payment; its form approves or declines it.
app.MapGet("/acumatica/invoices/{id:guid}", (Guid id) =>
{
    lock (payments)
    {
        var payment = payments.FirstOrDefault(p => p.PaymentLinkId == id);
        if (payment == null) return Results.NotFound("Unknown payment link.");
        if (payment.PaymentStatus == "preview") payment.PaymentStatus = "pending";
        return Results.Content($"<html><body><h1>LanneDor checkout</h1><p>Amount: {payment.AmountMinor / 100m:0.00} {payment.Currency}</p>" +
            $"<p>Status: {payment.PaymentStatus}</p><form method=\"post\"><button name=\"decision\" value=\"approve\">Pay</button>" +
            "<button name=\"decision\" value=\"decline\">Decline</button></form></body></html>", "text/html");
    }
});
app.MapPost("/acumatica/invoices/{id:guid}", async (Guid id, HttpRequest request) =>
{
    var decision = (await request.ReadFormAsync())["decision"].ToString();
    lock (payments)
    {
        var payment = payments.FirstOrDefault(p => p.PaymentLinkId == id);
        if (payment == null) return Results.NotFound("Unknown payment link.");
        if (payment.PaymentStatus != "preview" && payment.PaymentStatus != "pending") return Results.Conflict("This payment link is closed.");
        if (decision != "approve" && decision != "decline") return Results.BadRequest("Choose approve or decline.");
        payment.ProviderReference = "nv-" + Guid.NewGuid().ToString("N")[..12];
        payment.PaymentStatus = decision == "approve" ? "paid" : "failed";
        // An approved payment is recorded in the ERP at once, so it is synced with its payment reference.
        if (decision == "approve") (payment.SyncState, payment.AcumaticaPaymentReference) = ("synced", "PMT" + (++references).ToString("000000"));
        return Results.Text("Payment " + payment.PaymentStatus + ".\n");
    }
});

app.Run();

IResult Fail(int status, string code) => Results.Json(new JsonObject { ["ok"] = false, ["error"] = code }, statusCode: status);

// What is paid and not reversed counts against the invoice's balance.
long Paid(Guid invoice) => payments.Where(p => p.Invoice == invoice && p.PaymentStatus == "paid" && p.ReversalState == null).Sum(p => p.AmountMinor);

(int, string?, JsonNode?) Run(string? operation, JsonNode payload, Guid invoice, long balance, string currency)
{
    var key = (string?)payload["requestKey"];
    Guid.TryParse((string?)payload["paymentLinkId"], out var linkId);
    var selected = payments.FirstOrDefault(p => p.PaymentLinkId == linkId && p.Invoice == invoice);
    switch (operation)
    {
        case "status":
            return (200, null, new JsonObject
            {
                ["invoice"] = new JsonObject { ["balanceMinor"] = balance },
                ["payments"] = new JsonArray(payments.Where(p => p.Invoice == invoice).Select(p => JsonSerializer.SerializeToNode(p, snake)).ToArray()),
                ["history"] = new JsonArray(history.Where(h => h.Invoice == invoice).Select(h => h.Row.DeepClone()).ToArray()),
            });
        case "link":
        case "retry":
            if (key == null) return (400, "REQUEST_KEY_REQUIRED", null);
            if (operation == "retry" && selected == null) return (404, "UNKNOWN_PAYMENT", null);
            if (operation == "retry" && selected!.PaymentStatus != "failed") return (409, "PAYMENT_NOT_FAILED", null);
            // One link per request key: a repeated request answers the link it made before.
            var link = payments.FirstOrDefault(p => p.Invoice == invoice && p.RequestKey == key);
            if (link == null)
            {
                var amount = operation == "retry" ? selected!.AmountMinor : (long?)payload["amountMinor"] ?? 0;
                if (amount < 1 || amount > balance) return (422, "INVALID_AMOUNT", null);
                var id = Guid.NewGuid();
                payments.Add(link = new Payment
                {
                    PaymentLinkId = id, Invoice = invoice, RequestKey = key, AmountMinor = amount, Currency = currency, PaymentStatus = "preview",
                    Url = "https://pay.checkout.example/acumatica/invoices/" + id,
                });
            }
            return (200, null, new JsonObject { ["link"] = new JsonObject { ["paymentLinkId"] = link.PaymentLinkId, ["url"] = link.Url } });
        case "refund":
        case "void":
            if (key == null) return (400, "REQUEST_KEY_REQUIRED", null);
            if (selected == null) return (404, "UNKNOWN_PAYMENT", null);
            // One reversal per request key: a repeated request answers the reversal it made before.
            if (selected.ReversalKey != key)
            {
                if (selected.PaymentStatus != "paid" || selected.SyncState != "synced" || selected.ReversalState != null) return (409, "PAYMENT_NOT_REVERSIBLE", null);
                var number = (++references).ToString("000000");
                selected.ReversalKey = key;
                selected.ReversalState = operation == "refund" ? "refunded" : "voided";
                selected.ReversalProviderReference = "nv-" + Guid.NewGuid().ToString("N")[..12];
                selected.ReversalPaymentReference = (operation == "refund" ? "RFD" : "VOD") + number;
                selected.CreditMemoReference = operation == "refund" ? "CRM" + number : null;
            }
            return (200, null, new JsonObject { ["payment"] = JsonSerializer.SerializeToNode(selected, snake) });
        default:
            return (400, "UNSUPPORTED_OPERATION", null);
    }
}

class Payment
{
    public Guid PaymentLinkId { get; set; }
    public long AmountMinor { get; set; }
    public string Currency { get; set; } = "";
    public string PaymentStatus { get; set; } = "";
    public string? ProviderReference { get; set; }
    public string? AcumaticaPaymentReference { get; set; }
    public string? SyncState { get; set; }
    public string? SyncError { get; set; }
    public string? ReversalError { get; set; }
    public string? ReversalState { get; set; }
    public string? ReversalProviderReference { get; set; }
    public string? ReversalPaymentReference { get; set; }
    public string? CreditMemoReference { get; set; }
    public string Url { get; set; } = "";
    [JsonIgnore] public Guid Invoice { get; set; }
    [JsonIgnore] public string? RequestKey { get; set; }
    [JsonIgnore] public string? ReversalKey { get; set; }
}
