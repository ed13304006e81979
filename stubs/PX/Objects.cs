// A plain stand-in for the ERP host's AR module (PX.Objects.AR): the DACs, graphs and default invoice
// workflow that the LanneDor extensions build on, with the fields they read.
using System;
using System.Collections;
using PX.Data;
using PX.Data.BQL;
using PX.Data.WorkflowAPI;

namespace PX.Objects.AR
{
    public class ARSetup : PXBqlTable, IBqlTable { }

    public class ARInvoice : PXBqlTable, IBqlTable
    {
        [PXDBString(3, IsKey = true)] public string DocType { get; set; }
        [PXDBString(15, IsKey = true)] public string RefNbr { get; set; }
        [PXDBGuid] public Guid? NoteID { get; set; }
        [PXDBBool] public bool? Released { get; set; }
        [PXDBBool] public bool? OpenDoc { get; set; }
        [PXDBString(5)] public string CuryID { get; set; }
        [PXDBDecimal(4)] public decimal? CuryDocBal { get; set; }
        [PXDBString(1)] public string Status { get; set; }
        public abstract class status : BqlString.Field<status> { }
    }

    public static class ARDocStatus
    {
        public class open : BqlString.Constant<open> { public open() : base("N") { } }
        public class closed : BqlString.Constant<closed> { public closed() : base("C") { } }
    }

    /// <summary>AR Preferences.</summary>
    public class ARSetupMaint : PXGraph
    {
        public PXSelect<ARSetup> Setup;
        public PXAction<ARSetup> Save;
        [PXUIField(DisplayName = "Save")]
        [PXButton]
        protected virtual IEnumerable save(PXAdapter adapter) { Persist(); return adapter.Get(); }
    }

    /// <summary>The invoice screen.</summary>
    public class ARInvoiceEntry : PXGraph
    {
        public PXSelect<ARInvoice> Document;
    }

    /// <summary>The invoice screen's default workflow: its state is the invoice's Status.</summary>
    public class ARInvoiceEntry_Workflow : PXGraphExtension<ARInvoiceEntry>
    {
        public override void Configure(PXScreenConfiguration config) =>
            config.GetScreenConfigurationContext<ARInvoiceEntry, ARInvoice>().UpdateScreenConfigurationFor(screen => screen
                .StateIdentifierIs<ARInvoice.status>()
                .UpdateDefaultFlow(flow => flow.WithFlowStates(states => { states.Add<ARDocStatus.open>(); states.Add<ARDocStatus.closed>(); })));
    }
}
