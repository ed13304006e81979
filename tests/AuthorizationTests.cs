using System;
using LanneDor.CloudAuthorization;
using Newtonsoft.Json.Linq;
using PX.Common;
using PX.Data;
using Xunit;

public class AuthorizationTests
{
    static JObject Payload(string operation, string text = "")
    {
        var user = PXGraph.CreateInstance<PXGraph>().Accessinfo;
        return new JObject { ["tenant"] = Sandbox.Company, ["actorId"] = user.UserID.ToString(), ["actorName"] = user.UserName, ["operation"] = operation, ["note"] = text };
    }
    static long Rows() => (long)Sandbox.Scalar("SELECT COUNT(*) FROM LanneDorUiRequest WHERE TenantLogin = @p", Sandbox.Company);

    [Fact]
    public void CreateStoresA120SecondAuthorizationForTheSignedInUser()
    {
        PXContext.SignIn(Sandbox.Company, "carol", "LanneDor Refunds");
        var requestId = LanneDorUiRequestWriter.Create(Sandbox.Connection, Payload("refund"));
        Assert.Equal("carol", Sandbox.Scalar("SELECT ActorName FROM LanneDorUiRequest WHERE RequestID = @p", requestId));
        Assert.Equal(120, Convert.ToInt32(Sandbox.Scalar("SELECT TIMESTAMPDIFF(SECOND, CreatedAtUtc, ExpiresAtUtc) FROM LanneDorUiRequest WHERE RequestID = @p", requestId)));
        Assert.Equal("dpui-" + requestId.ToString("N"), Sandbox.Scalar("SELECT ProofKey FROM LanneDorUiRequest WHERE RequestID = @p", requestId));
    }

    [Fact]
    public void CreateRefusesCompanyRoleIdentityTransactionAndSizeWithoutWriting()
    {
        void Refused(string message, Func<JObject> payload, string company = Sandbox.Company, string user = "carol", params string[] roles)
        {
            PXContext.SignIn(company, user, roles);
            var request = payload();
            long before = Rows();
            Assert.Equal(message, Assert.Throws<PXException>(() => LanneDorUiRequestWriter.Create(Sandbox.Connection, request)).Message);
            Assert.Equal(before, Rows());
        }
        Refused("LanneDor permission denied.", () => Payload("status"), "Other Company", "carol", "LanneDor Viewer");
        Refused("LanneDor permission denied.", () => Payload("status"), Sandbox.Company, null);
        Refused("LanneDor permission denied.", () => Payload("status"), Sandbox.Company, "carol", "LanneDor Setup");
        Refused("LanneDor permission denied.", () => Payload("refund"), Sandbox.Company, "carol", "LanneDor Payments", "LanneDor Voids");
        Refused("LanneDor permission denied.", () => Payload("export"), Sandbox.Company, "carol", "LanneDor Refunds");
        Refused("Unsupported LanneDor operation.", () => Payload("export"), Sandbox.Company, "carol", "LanneDor Payments");
        Refused("LanneDor identity mismatch.", () => { var p = Payload("link"); p["actorName"] = "mallory"; return p; }, Sandbox.Company, "carol", "LanneDor Payments");
        Refused("LanneDor request is too large.", () => Payload("link", new string('x', 10000)), Sandbox.Company, "carol", "LanneDor Payments");
        using (new PXTransactionScope())
            Refused("LanneDor authorization cannot be created inside an active transaction. No payment was requested.", () => Payload("status"), Sandbox.Company, "carol", "LanneDor Viewer");
    }

    [Fact]
    public void ProbeStoresAnAlreadyExpiredDiagnosticRowForReaderAndSetup()
    {
        PXContext.SignIn(Sandbox.Company, "dave", "LanneDor Authorization Reader");
        Assert.Equal("LanneDor mapping probe permission denied.", Assert.Throws<PXException>(() => LanneDorUiRequestWriter.CreateExpiredMappingProbe()).Message);
        PXContext.SignIn(Sandbox.Company, "dave", "LanneDor Authorization Reader", "LanneDor Setup");
        var proof = LanneDorUiRequestWriter.CreateExpiredMappingProbe();
        Assert.Equal(1L, Sandbox.Scalar("SELECT COUNT(*) FROM LanneDorUiRequest WHERE ProofKey = @p AND ExpiresAtUtc < UTC_TIMESTAMP() AND ActorName = 'dave'", proof));
    }
}
