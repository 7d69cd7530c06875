// Stand-in for the Global Blue refund service (see README): session tokens, traveller lookup,
// cheques issued from the web app's issue post, voided once and reprinted as a PDF coupon.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.AspNetCore.Http.Features;

var app = WebApplication.CreateBuilder(args).Build();
var account = app.Configuration.GetSection("Account");
var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "service-data.json")))!;
var travellers = data["Travellers"]!.AsArray();
var cheques = data["Cheques"]!.Deserialize<List<Cheque>>()!;
var tokens = new ConcurrentDictionary<string, DateTime>();

bool Live(string? token) => token != null && tokens.TryGetValue(token, out var expiry) && expiry > DateTime.UtcNow;

// The client reads a refusal's reason from the status line.
IResult Refuse(HttpContext context, int status, string reason)
{
    context.Response.StatusCode = status;
    context.Features.Get<IHttpResponseFeature>()!.ReasonPhrase = reason;
    return Results.Json(new { Message = reason }, statusCode: status);
}

app.MapPost("/service/api/UserAuthentication/RequestSessionToken", (JsonObject body) =>
{
    if ((string?)body["User"] != account["User"] || (string?)body["Password"] != account["Password"]) return Results.Unauthorized();
    var token = Guid.NewGuid().ToString("N");
    tokens[token] = DateTime.UtcNow.AddSeconds((int?)body["TokenLifetime"] ?? 3600);
    return Results.Json(new { Token = token, UserStatusCode = 0 });
});

var issuing = app.MapGroup("/service/api/TfsIssuingService").AddEndpointFilter(async (context, next) =>
    Live(context.HttpContext.Request.Headers["GB-SessionToken"]) ? await next(context) : Results.Unauthorized());

issuing.MapPost("/GetTraveller", (JsonObject body) =>
{
    // Lookup keys: I+<numeric country>+<passport number>, M+<mobile>, G+<traveller id>.
    var key = ((string?)body["Token"]?["TokenLookupValue"])?.ToUpperInvariant();
    var traveller = travellers.FirstOrDefault(t => new[]
    {
        $"I+{t!["PassportNumISOCode"]}+{t["TravelDocumentResponse"]!["DocumentNumber"]}",
        $"M+{t["MobileNumber"]}",
        $"G+{t["TravellerId"]}"
    }.Any(k => k.ToUpperInvariant() == key));
    return traveller == null ? Results.NotFound() : Results.Text(traveller.ToJsonString(), "application/json");
});

// Finds the cheque that a void or reprint names, or the refusal.
IResult? Check(HttpContext context, JsonObject body, out Cheque cheque)
{
    cheque = cheques.FirstOrDefault(c => c.GbReference == (string?)body["GbReference"])!;
    if (cheque == null) return Refuse(context, 404, "Unknown cheque");
    if (cheque.TotalGrossAmount != (decimal?)body["TotalGrossAmount"]) return Refuse(context, 400, "Total gross amount does not match the cheque");
    if (cheque.IsVoid) return Refuse(context, 409, "Cheque already voided");
    return null;
}

issuing.MapPost("/VoidCheque", (HttpContext context, JsonObject body) =>
{
    lock (cheques)
    {
        if (Check(context, body, out var cheque) is IResult refusal) return refusal;
        cheque.IsVoid = true;
        cheque.CreditNote = (string?)body["CreditNote"];
        return Results.Json(new { ResponseStatus = true });
    }
});

issuing.MapPost("/ReprintRenderedCheque", (HttpContext context, JsonObject body) =>
{
    lock (cheques)
    {
        if (Check(context, body, out var cheque) is IResult refusal) return refusal;
        return Results.Json(new { cheque.TotalGrossAmount, cheque.TotalRefundAmount, Content = Coupon(cheque), MimeType = "application/pdf", Encoding = "base64" });
    }
});

app.MapGet("/ui", () => Results.Content("<html><body><p>Global Blue Integra (stand-in)</p></body></html>", "text/html"));

// The web app's issue post: makes a cheque from the issue model and reports it through JSB_SendEvent.
app.MapPost("/ui/integra", (HttpContext context) =>
{
    var form = context.Request.Form;
    if (!Live(form["sessiontoken"])) return Results.Unauthorized();
    var events = new List<object>();
    try
    {
        var model = JsonNode.Parse(form["issuemodel"].ToString())!;
        var receipt = model["purchase"]?["receipts"]?[0] ?? throw new InvalidDataException("The issue model has no receipt");
        var gross = (decimal?)receipt["totalAmount"]?["grossAmount"] ?? 0;
        if (gross <= 0) throw new InvalidDataException("The receipt's gross amount must be positive");
        Cheque cheque;
        lock (cheques)
        {
            cheque = new Cheque
            {
                GbReference = (cheques.Max(c => long.Parse(c.GbReference)) + 1).ToString(),
                ShopId = (string?)model["shop"]?["shopId"],
                DeskId = (string?)model["shop"]?["deskId"],
                ReceiptNumber = (string?)receipt["receiptNumber"],
                Traveller = (string?)model["traveller"]?["lastName"],
                TotalGrossAmount = gross,
                TotalRefundAmount = (decimal?)receipt["totalAmount"]?["vatAmount"] ?? 0
            };
            cheques.Add(cheque);
        }
        // The form ends its dialog on the PDF, so the issue is reported as ended before it.
        events.Add(new { Type = "EvtIC2ActionStatus", Data = new { status = "issuing_start" } });
        events.Add(new { Type = "EvtIC2ActionStatus", Data = new { status = "issuing_end" } });
        events.Add(new { Type = "EvtPdfPrint", Data = new { content = Coupon(cheque), encoding = "base64", mimeType = "application/pdf", numericDocIdentifier = cheque.GbReference, totalGrossAmount = cheque.TotalGrossAmount, totalRefundAmount = cheque.TotalRefundAmount, shopInvoiceNumber = cheque.ReceiptNumber } });
    }
    catch (Exception e) when (e is JsonException || e is InvalidDataException || e is InvalidOperationException)
    {
        events.Add(new { Type = "EvtIC2ActionErrorResponse", Data = new { originator = "integra", action = "issue", success = false, actionResponse = new { errorCode = "IM01", errorMessage = e.Message } } });
    }
    // JSB_SendEvent is injected by the window once the page has loaded.
    return Results.Content($@"<html><body><script>
var events = {JsonSerializer.Serialize(events)};
(function send() {{ if (typeof JSB_SendEvent !== 'function') return setTimeout(send, 100); events.forEach(JSB_SendEvent); }})();
</script></body></html>", "text/html");
});

app.Run();

// The cheque's coupon: an 80 mm wide PDF made from its own data.
static string Coupon(Cheque cheque)
{
    using var stream = new MemoryStream();
    var document = new Document(new Rectangle(226f, 300f), 10f, 10f, 10f, 10f);
    PdfWriter.GetInstance(document, stream);
    document.Open();
    foreach (var line in new[]
    {
        "Global Blue Tax Free", $"Cheque {cheque.GbReference}", $"Loja {cheque.ShopId} / Posto {cheque.DeskId}", $"Recibo {cheque.ReceiptNumber}",
        $"Viajante {cheque.Traveller}", $"Total {cheque.TotalGrossAmount:0.00} EUR", $"Reembolso {cheque.TotalRefundAmount:0.00} EUR"
    })
        document.Add(new Paragraph(line));
    document.Close();
    return Convert.ToBase64String(stream.ToArray());
}

class Cheque
{
    public string GbReference { get; set; } = "";
    public string? ShopId { get; set; }
    public string? DeskId { get; set; }
    public string? ReceiptNumber { get; set; }
    public string? Traveller { get; set; }
    public decimal TotalGrossAmount { get; set; }
    public decimal TotalRefundAmount { get; set; }
    public bool IsVoid { get; set; }
    public string? CreditNote { get; set; }
}
