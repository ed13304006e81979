/*
 * Adds two setup fields to the accounts receivable preferences record and limits them to holders
 * of a setup role. One field is a workflow switch and the other a hidden connection reference. The
 * graph extension hides and locks both fields on initialization and on every row selection. On
 * save it rejects changes by other users and refuses to enable the switch without a reference.
 * Both parts turn on for only one company name.
 */
using System;
using PX.Data;
using PX.Data.BQL;
using PX.Objects.AR;

namespace LanneDor.ObdeVo
{
    public sealed class LanneDorARSetup : PXCacheExtension<ARSetup>
    {
        /// <summary>
        /// The value is compared against the current company name, so this extension, and every
        /// extension whose IsActive calls it, stays off in all other companies.
        /// </summary>
        public static bool IsActive() => PXAccess.GetCompanyName() == "CHT Sandbox";
        [PXDBBool, PXDefault(false), PXUIField(DisplayName = "LanneDor Sandbox Workflow Enabled")]
        public bool? UsrDPEnabled { get; set; }
        public abstract class usrDPEnabled : BqlBool.Field<usrDPEnabled> { }
        [PXDBGuid(false), PXUIField(DisplayName = "LanneDor Connection Reference", Visible = false, Enabled = false)]
        public Guid? UsrDPConnectionReference { get; set; }
        public abstract class usrDPConnectionReference : BqlGuid.Field<usrDPConnectionReference> { }
    }

    /// <summary>
    /// Restricts both setup fields to users holding the "LanneDor Setup" role.
    /// </summary>
    public class LanneDorSetupMaint : PXGraphExtension<ARSetupMaint>
    {
        public static bool IsActive() => LanneDorARSetup.IsActive();
        /// <summary>
        /// Returns false when the extension is inactive or no authenticated user is present, so the
        /// fields fall back to hidden and read-only.
        /// </summary>
        private bool Admin() => IsActive() && (PX.Common.PXContext.PXIdentity.AuthUser?.IsInRole("LanneDor Setup") ?? false);
        public override void Initialize()
        {
            base.Initialize();
            Visibility(Base.Caches[typeof(ARSetup)], null);
        }
        private void Visibility(PXCache cache, ARSetup row)
        {
            bool admin = Admin();
            PXUIFieldAttribute.SetVisible<LanneDorARSetup.usrDPEnabled>(cache, row, admin);
            PXUIFieldAttribute.SetEnabled<LanneDorARSetup.usrDPEnabled>(cache, row, admin);
            PXUIFieldAttribute.SetVisible<LanneDorARSetup.usrDPConnectionReference>(cache, row, admin);
            PXUIFieldAttribute.SetEnabled<LanneDorARSetup.usrDPConnectionReference>(cache, row, admin);
        }

        protected virtual void _(Events.RowSelected<ARSetup> e)
        {
            // The call with a null row sets the cache-wide state for the fields, and the second
            // call applies the same flag to the displayed record.
            Visibility(e.Cache, null);
            if (e.Row != null) Visibility(e.Cache, e.Row);
        }

        protected virtual void _(Events.RowPersisting<ARSetup> e)
        {
            if (e.Row == null) return;
            var row = e.Row.GetExtension<LanneDorARSetup>();
            // A newly inserted record has no original, so old is null and any non-null value
            // counts as a change.
            var old = ((ARSetup)e.Cache.GetOriginal(e.Row))?.GetExtension<LanneDorARSetup>();
            // For example, a user without the role who switches the flag from false to true fails
            // here, while a role holder making the same save goes on to the reference check.
            if (!Admin() && (row.UsrDPEnabled != old?.UsrDPEnabled || row.UsrDPConnectionReference != old?.UsrDPConnectionReference))
                throw new PXException("Only LanneDor Setup may change the sandbox connection.");
            if (row.UsrDPEnabled == true && row.UsrDPConnectionReference == null)
                throw new PXException("Configure the public LanneDor connection reference before enabling workflow.");
        }
    }
}
