/*
 * Declares four unbound row types: their fields carry non-database attributes such as PXString,
 * PXDecimal and PXGuid, so values live only in the graph's caches and these declarations persist
 * nothing. One holds the payment dialog's input and context, one carries a single status message,
 * one describes a payment link with its provider, sync and reversal references, and one records an
 * audit event. Each property is paired with a nested BQL field class of the same name in lower
 * camel case, which queries and event handlers use to refer to that field.
 */
using System;
using PX.Data;

namespace LanneDor.ObdeVo
{
    /// <summary>
    /// Dialog row: Amount is the field offered for input, while Balance and CustomerLink are shown
    /// read-only. It declares no key field, unlike the other row types here.
    /// </summary>
    [Serializable]
    [PXCacheName("LanneDor Payment")]
    public class LanneDorDialog : PXBqlTable, IBqlTable
    {
        public abstract class amount : PX.Data.BQL.BqlType<PX.Data.BQL.IBqlDecimal, decimal>.Field<amount> { }
        /// <summary>
        /// PXDecimal(2) keeps two decimal places. MapEnableRights ties the field's enabled state to
        /// the user's Update right on the cache, so a user without that right sees it locked.
        /// </summary>
        [PXDecimal(2)]
        [PXUIField(DisplayName = "Payment Amount", MapEnableRights = PXCacheRights.Update)]
        public decimal? Amount { get; set; }

        public abstract class balance : PX.Data.BQL.BqlType<PX.Data.BQL.IBqlDecimal, decimal>.Field<balance> { }
        [PXDecimal(2)]
        [PXUIField(DisplayName = "Current Outstanding Balance", Enabled = false)]
        public decimal? Balance { get; set; }

        public abstract class customerLink : PX.Data.BQL.BqlType<PX.Data.BQL.IBqlString, string>.Field<customerLink> { }
        /// <summary>
        /// The field is Unicode, unlike CustomerLink on LanneDorPaymentRow, and both are capped at
        /// 512 characters. A longer link is cut or rejected by the string attribute.
        /// </summary>
        [PXString(512, IsUnicode = true)]
        [PXUIField(DisplayName = "Customer Payment Link", Enabled = false)]
        public string CustomerLink { get; set; }

        public abstract class requestKey : PX.Data.BQL.BqlType<PX.Data.BQL.IBqlString, string>.Field<requestKey> { }
        /// <summary>
        /// Hidden from the form but still held in the cache, up to 128 characters.
        /// </summary>
        [PXString(128)]
        [PXUIField(Visible = false)]
        public string RequestKey { get; set; }

        /// <summary>
        /// Neither this field nor InvoiceID has a PXUIField, so both stay off the screen and are
        /// reached only from code.
        /// </summary>
        public abstract class lastPaymentLinkID : PX.Data.BQL.BqlType<PX.Data.BQL.IBqlGuid, Guid>.Field<lastPaymentLinkID> { }
        [PXGuid]
        public Guid? LastPaymentLinkID { get; set; }

        public abstract class invoiceID : PX.Data.BQL.BqlType<PX.Data.BQL.IBqlGuid, Guid>.Field<invoiceID> { }
        [PXGuid]
        public Guid? InvoiceID { get; set; }
    }

    /// <summary>
    /// Carries one read-only message of up to 256 Unicode characters for showing connection status.
    /// </summary>
    [Serializable]
    [PXCacheName("LanneDor Connection Status")]
    public class LanneDorStatusInfo : PXBqlTable, IBqlTable
    {
        public abstract class message : PX.Data.BQL.BqlType<PX.Data.BQL.IBqlString, string>.Field<message> { }
        [PXString(256, IsUnicode = true)]
        [PXUIField(DisplayName = "LanneDor Status", Enabled = false)]
        public string Message { get; set; }
    }

    /// <summary>
    /// One row per payment link, keyed by PaymentLinkID. It tracks the provider-side reference, the
    /// matching payment, sync outcome and any reversal or credit memo.
    /// </summary>
    [Serializable]
    [PXCacheName("LanneDor Status")]
    public class LanneDorPaymentRow : PXBqlTable, IBqlTable
    {
        public abstract class paymentLinkID : PX.Data.BQL.BqlType<PX.Data.BQL.IBqlGuid, Guid>.Field<paymentLinkID> { }
        /// <summary>
        /// The only key, so two rows with the same Guid are treated as the same cache row. It is
        /// hidden because a Guid means nothing to users.
        /// </summary>
        [PXGuid(IsKey = true)]
        [PXUIField(DisplayName = "Payment Link ID", Visible = false)]
        public Guid? PaymentLinkID { get; set; }

        public abstract class amount : PX.Data.BQL.BqlType<PX.Data.BQL.IBqlDecimal, decimal>.Field<amount> { }
        [PXDecimal(2)]
        [PXUIField(DisplayName = "Amount")]
        public decimal? Amount { get; set; }

        public abstract class currency : PX.Data.BQL.BqlType<PX.Data.BQL.IBqlString, string>.Field<currency> { }
        /// <summary>
        /// Three characters, enough for a three-letter currency code.
        /// </summary>
        [PXString(3)]
        [PXUIField(DisplayName = "Currency")]
        public string Currency { get; set; }

        public abstract class status : PX.Data.BQL.BqlType<PX.Data.BQL.IBqlString, string>.Field<status> { }
        [PXString(30)]
        [PXUIField(DisplayName = "Payment Status")]
        public string Status { get; set; }

        public abstract class providerReference : PX.Data.BQL.BqlType<PX.Data.BQL.IBqlString, string>.Field<providerReference> { }
        /// <summary>
        /// Provider references are allowed 40 characters, while the Acumatica-side reference fields
        /// on this row are capped at 30.
        /// </summary>
        [PXString(40)]
        [PXUIField(DisplayName = "Nuvei Reference")]
        public string ProviderReference { get; set; }

        public abstract class paymentReference : PX.Data.BQL.BqlType<PX.Data.BQL.IBqlString, string>.Field<paymentReference> { }
        [PXString(30)]
        [PXUIField(DisplayName = "Acumatica Payment")]
        public string PaymentReference { get; set; }

        public abstract class syncState : PX.Data.BQL.BqlType<PX.Data.BQL.IBqlString, string>.Field<syncState> { }
        /// <summary>
        /// SyncState holds the sync outcome as text, and SyncError holds up to 100 characters of
        /// failure detail.
        /// </summary>
        [PXString(30)]
        [PXUIField(DisplayName = "Sync State")]
        public string SyncState { get; set; }

        public abstract class syncError : PX.Data.BQL.BqlType<PX.Data.BQL.IBqlString, string>.Field<syncError> { }
        [PXString(100)]
        [PXUIField(DisplayName = "Sync Error")]
        public string SyncError { get; set; }

        public abstract class reversalState : PX.Data.BQL.BqlType<PX.Data.BQL.IBqlString, string>.Field<reversalState> { }
        /// <summary>
        /// The reversal fields mirror the payment fields: a state, a provider reference of 40
        /// characters and a payment reference of 30.
        /// </summary>
        [PXString(30)]
        [PXUIField(DisplayName = "Reversal State")]
        public string ReversalState { get; set; }

        public abstract class reversalProviderReference : PX.Data.BQL.BqlType<PX.Data.BQL.IBqlString, string>.Field<reversalProviderReference> { }
        [PXString(40)]
        [PXUIField(DisplayName = "Reversal Nuvei Reference")]
        public string ReversalProviderReference { get; set; }

        public abstract class reversalReference : PX.Data.BQL.BqlType<PX.Data.BQL.IBqlString, string>.Field<reversalReference> { }
        [PXString(30)]
        [PXUIField(DisplayName = "Reversal Payment")]
        public string ReversalReference { get; set; }

        public abstract class creditMemoReference : PX.Data.BQL.BqlType<PX.Data.BQL.IBqlString, string>.Field<creditMemoReference> { }
        [PXString(30)]
        [PXUIField(DisplayName = "Credit Memo")]
        public string CreditMemoReference { get; set; }

        public abstract class customerLink : PX.Data.BQL.BqlType<PX.Data.BQL.IBqlString, string>.Field<customerLink> { }
        [PXString(512)]
        [PXUIField(DisplayName = "Customer Payment Link")]
        public string CustomerLink { get; set; }
    }

    /// <summary>
    /// Audit row recording who did an action, what the action was, its result and when it happened.
    /// </summary>
    [Serializable]
    [PXCacheName("LanneDor Audit")]
    public class LanneDorAuditRow : PXBqlTable, IBqlTable
    {
        public abstract class rowID : PX.Data.BQL.BqlType<PX.Data.BQL.IBqlInt, int>.Field<rowID> { }
        /// <summary>
        /// Key with no UI attribute, so rows are told apart by RowID alone, and rows sharing a
        /// value are treated as one cache row.
        /// </summary>
        [PXInt(IsKey = true)]
        public int? RowID { get; set; }

        public abstract class actor : PX.Data.BQL.BqlType<PX.Data.BQL.IBqlString, string>.Field<actor> { }
        [PXString(128)]
        [PXUIField(DisplayName = "User")]
        public string Actor { get; set; }

        public abstract class operation : PX.Data.BQL.BqlType<PX.Data.BQL.IBqlString, string>.Field<operation> { }
        [PXString(30)]
        [PXUIField(DisplayName = "Action")]
        public string Operation { get; set; }

        public abstract class result : PX.Data.BQL.BqlType<PX.Data.BQL.IBqlString, string>.Field<result> { }
        [PXString(100)]
        [PXUIField(DisplayName = "Result")]
        public string Result { get; set; }

        public abstract class eventTime : PX.Data.BQL.BqlType<PX.Data.BQL.IBqlDateTime, DateTime>.Field<eventTime> { }
        /// <summary>
        /// With UseTimeZone = false the value is not converted to the user's time zone, so it shows
        /// exactly as stored; the label promises UTC, so code setting it must supply UTC.
        /// </summary>
        [PXDateAndTime(UseTimeZone = false)]
        [PXUIField(DisplayName = "Event Time (UTC)")]
        public DateTime? EventTime { get; set; }
    }
}
