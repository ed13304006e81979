/*
 * Records short-lived authorization rows for payment operations, one row per call, keyed by a
 * proof string built from a fresh GUID. The table class defines the stored columns and the nested
 * field classes that the writer uses as column references for direct inserts. Create checks the
 * tenant and the roles, and checks that the payload's identity fields match the session user. It
 * then commits the row in its own transaction with a 120-second expiry. CreateExpiredMappingProbe
 * writes a diagnostic row that is already expired when stored and returns its proof key.
 */
using System;
using Newtonsoft.Json.Linq;
using PX.Common;
using PX.Data;
using PX.Data.BQL;

namespace LanneDor.CloudAuthorization
{
    /// <summary>
    /// Each row is one authorization request. ProofKey is the primary key, and every column is
    /// shown read-only in the UI.
    /// </summary>
    [Serializable]
    [PXCacheName("LanneDor Authorization")]
    public class LanneDorUiRequest : PXBqlTable, IBqlTable, IBqlTableSystemDataStorage
    {
        /// <summary>
        /// Length 37 fits the writer's keys exactly: "dpui-" is 5 characters and a GUID in "N"
        /// format is 32 hex digits.
        /// </summary>
        [PXDBString(37, IsUnicode = false, IsKey = true, InputMask = "")]
        [PXUIField(DisplayName = "Proof Key", Enabled = false)]
        public string ProofKey { get; set; }

        [PXDBGuid(false)]
        [PXUIField(DisplayName = "Request ID", Enabled = false)]
        public Guid? RequestID { get; set; }

        /// <summary>
        /// Create stores the caller's connection GUID here; the probe stores Guid.Empty.
        /// </summary>
        [PXDBGuid(false)]
        [PXUIField(DisplayName = "Connection Reference", Enabled = false)]
        public Guid? ConnectionReference { get; set; }

        [PXDBString(128, IsUnicode = true)]
        [PXUIField(DisplayName = "Tenant Login", Enabled = false)]
        public string TenantLogin { get; set; }

        [PXDBGuid(false)]
        [PXUIField(DisplayName = "Actor ID", Enabled = false)]
        public Guid? ActorID { get; set; }

        [PXDBString(128, IsUnicode = true)]
        [PXUIField(DisplayName = "Actor Name", Enabled = false)]
        public string ActorName { get; set; }

        /// <summary>
        /// Both writer methods pass values derived from DateTime.UtcNow, and UseTimeZone = false
        /// keeps them from being shifted to a user time zone.
        /// </summary>
        [PXDBDate(PreserveTime = true, UseTimeZone = false)]
        [PXUIField(DisplayName = "Created UTC", Enabled = false)]
        public DateTime? CreatedAtUtc { get; set; }

        [PXDBDate(PreserveTime = true, UseTimeZone = false)]
        [PXUIField(DisplayName = "Expires UTC", Enabled = false)]
        public DateTime? ExpiresAtUtc { get; set; }

        /// <summary>
        /// Holds the payload serialized without indentation; Create rejects text over 10000
        /// characters before inserting, matching this column length.
        /// </summary>
        [PXDBString(10000, IsUnicode = true)]
        [PXUIField(DisplayName = "Authorized Request", Enabled = false)]
        public string Payload { get; set; }

        /// <summary>
        /// These field classes are what PXDataFieldAssign uses to name each column in the writer's
        /// inserts.
        /// </summary>
        public abstract class proofKey : BqlType<IBqlString, string>.Field<proofKey> { }
        public abstract class requestID : BqlType<IBqlGuid, Guid>.Field<requestID> { }
        public abstract class connectionReference : BqlType<IBqlGuid, Guid>.Field<connectionReference> { }
        public abstract class tenantLogin : BqlType<IBqlString, string>.Field<tenantLogin> { }
        public abstract class actorID : BqlType<IBqlGuid, Guid>.Field<actorID> { }
        public abstract class actorName : BqlType<IBqlString, string>.Field<actorName> { }
        public abstract class createdAtUtc : BqlType<IBqlDateTime, DateTime>.Field<createdAtUtc> { }
        public abstract class expiresAtUtc : BqlType<IBqlDateTime, DateTime>.Field<expiresAtUtc> { }
        public abstract class payload : BqlType<IBqlString, string>.Field<payload> { }
    }

    public static class LanneDorUiRequestWriter
    {
        /// <summary>
        /// Needs the fixed tenant plus both the reader and setup roles. Timestamps are back-dated:
        /// the created time is ten minutes before the call and the expiry is one minute after that,
        /// so the row is stored nine minutes past its expiry.
        /// </summary>
        public static string CreateExpiredMappingProbe()
        {
            System.Security.Principal.IPrincipal user = PXContext.PXIdentity.AuthUser;
            // If there is no authenticated user, user?.IsInRole yields null, which is not true, so
            // the condition throws before the second IsInRole call is reached.
            if (PXAccess.GetCompanyName() != "CHT Sandbox" ||
                user?.IsInRole("LanneDor Authorization Reader") != true || !user.IsInRole("LanneDor Setup"))
                throw new PXException("LanneDor mapping probe permission denied.");

            AccessInfo identity = PXGraph.CreateInstance<PXGraph>().Accessinfo;
            // Checking IsScoped here and HasParent inside the scope keeps the insert out of a
            // caller's transaction, so scope.Complete commits it by itself rather than leaving the
            // commit to an outer transaction that could still roll back.
            if (identity.UserID == Guid.Empty || PXTransactionScope.IsScoped)
                throw new PXException("LanneDor mapping probe requires an identified user and its own transaction.");
            Guid requestId = Guid.NewGuid(); string proof = "dpui-" + requestId.ToString("N");
            DateTime now = DateTime.UtcNow.AddMinutes(-10);
            using (PXTransactionScope scope = new PXTransactionScope())
            {
                if (scope.HasParent) throw new PXException("LanneDor mapping probe requires its own transaction.");
                PXDatabase.Insert<LanneDorUiRequest>(
                    new PXDataFieldAssign<LanneDorUiRequest.proofKey>(proof),
                    new PXDataFieldAssign<LanneDorUiRequest.requestID>(requestId),
                    new PXDataFieldAssign<LanneDorUiRequest.connectionReference>(Guid.Empty),
                    new PXDataFieldAssign<LanneDorUiRequest.tenantLogin>("CHT Sandbox"),
                    new PXDataFieldAssign<LanneDorUiRequest.actorID>(identity.UserID),
                    new PXDataFieldAssign<LanneDorUiRequest.actorName>(identity.UserName),
                    new PXDataFieldAssign<LanneDorUiRequest.createdAtUtc>(now),
                    new PXDataFieldAssign<LanneDorUiRequest.expiresAtUtc>(now.AddMinutes(1)),
                    new PXDataFieldAssign<LanneDorUiRequest.payload>("{\"diagnostic\":\"mapping-only\",\"noFinancialAuthorization\":true}"));
                scope.Complete();
            }
            return proof;
        }

        /// <summary>
        /// Returns the new request ID. The stored proof key is "dpui-" followed by that ID in "N"
        /// format, so callers can derive the key from the ID.
        /// </summary>
        public static Guid Create(Guid connection, JObject payload)
        {
            System.Security.Principal.IPrincipal user = PXContext.PXIdentity.AuthUser;
            if (PXAccess.GetCompanyName() != "CHT Sandbox" || user == null) throw new PXException("LanneDor permission denied.");
            AccessInfo identity = PXGraph.CreateInstance<PXGraph>().Accessinfo;
            if (identity.UserID == Guid.Empty) throw new PXException("LanneDor identity unavailable.");
            // A missing "operation" key reads as null and is handled like any unsupported value.
            string operation = (string)payload["operation"];
            // Any operation not named here falls to the payments role, so "link", "retry" and
            // unsupported values all need "LanneDor Payments" before the next check runs. An
            // unsupported value from a user without that role is reported as denied, not as
            // unsupported.
            string requiredRole = operation == "refund" ? "LanneDor Refunds" :
                operation == "void" ? "LanneDor Voids" : operation == "status" ? null : "LanneDor Payments";
            if (requiredRole != null && !user.IsInRole(requiredRole)) throw new PXException("LanneDor permission denied.");
            if (operation != "status" && operation != "link" && operation != "retry" && operation != "refund" && operation != "void")
                throw new PXException("Unsupported LanneDor operation.");
            // "status" needs no single role in the earlier check, but here it requires at least
            // one of the viewer, payments, refunds or voids roles.
            if (operation == "status" && !user.IsInRole("LanneDor Viewer") && !user.IsInRole("LanneDor Payments") &&
                !user.IsInRole("LanneDor Refunds") && !user.IsInRole("LanneDor Voids"))
                throw new PXException("LanneDor permission denied.");
            // The payload must name the session user and the fixed tenant. A missing or malformed
            // actorId makes Guid.Parse throw its own exception instead of reporting a mismatch.
            if ((string)payload["actorName"] != identity.UserName || (string)payload["tenant"] != "CHT Sandbox" ||
                Guid.Parse((string)payload["actorId"]) != identity.UserID)
                throw new PXException("LanneDor identity mismatch.");
            // This is the same own-transaction rule as in the probe, and the message tells the
            // caller that no payment was requested.
            if (PXTransactionScope.IsScoped) throw new PXException("LanneDor authorization cannot be created inside an active transaction. No payment was requested.");
            // For example, a row created at time T expires at T plus two minutes.
            Guid requestId = Guid.NewGuid(); DateTime now = DateTime.UtcNow;
            // Formatting.None makes the length check measure the compact text that is actually
            // stored.
            string text = payload.ToString(Newtonsoft.Json.Formatting.None);
            if (text.Length > 10000) throw new PXException("LanneDor request is too large.");
            using (PXTransactionScope scope = new PXTransactionScope())
            {
                if (scope.HasParent) throw new PXException("LanneDor authorization requires its own commit.");
                PXDatabase.Insert<LanneDorUiRequest>(
                    new PXDataFieldAssign<LanneDorUiRequest.proofKey>("dpui-" + requestId.ToString("N")),
                    new PXDataFieldAssign<LanneDorUiRequest.requestID>(requestId),
                    new PXDataFieldAssign<LanneDorUiRequest.connectionReference>(connection),
                    new PXDataFieldAssign<LanneDorUiRequest.tenantLogin>("CHT Sandbox"),
                    new PXDataFieldAssign<LanneDorUiRequest.actorID>(identity.UserID),
                    new PXDataFieldAssign<LanneDorUiRequest.actorName>((string)payload["actorName"]),
                    new PXDataFieldAssign<LanneDorUiRequest.createdAtUtc>(now),
                    new PXDataFieldAssign<LanneDorUiRequest.expiresAtUtc>(now.AddSeconds(120)),
                    new PXDataFieldAssign<LanneDorUiRequest.payload>(text));
                scope.Complete();
            }
            return requestId;
        }
    }

    /// <summary>
    /// Unknown is the first member and so is the enum's default value.
    /// </summary>
    internal enum ReaderInspection { Unknown, MetadataOnly, RecordRead }
}
