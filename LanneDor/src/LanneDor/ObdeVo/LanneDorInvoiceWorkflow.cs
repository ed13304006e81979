/*
 * Groups six invoice actions under one category on the invoice screen and places them in the
 * default workflow. Each action is first registered with the screen and then attached to flow
 * states. Open invoices get all six actions, with link generation also shown on the toolbar.
 * Closed invoices keep only status refresh, refund and void.
 */
using PX.Data;
using PX.Data.WorkflowAPI;
using PX.Objects.AR;

namespace LanneDor.ObdeVo
{
    /// <summary>
    /// Adds a LanneDor action group to the invoice screen's default workflow, active only when the
    /// invoice entry extension is active.
    /// </summary>
    public class LanneDorInvoiceWorkflow : PXGraphExtension<ARInvoiceEntry_Workflow, ARInvoiceEntry>
    {
        public static bool IsActive() => LanneDorInvoiceEntry.IsActive();
        /// <summary>
        /// Builds a typed context for the invoice graph and invoice record, and every category,
        /// action and state below is declared through it.
        /// </summary>
        public override void Configure(PXScreenConfiguration config) => ConfigureLanneDor(config.GetScreenConfigurationContext<ARInvoiceEntry, ARInvoice>());
        private static void ConfigureLanneDor(WorkflowContext<ARInvoiceEntry, ARInvoice> context)
        {
            var category = context.Categories.CreateNew("LanneDorSandbox", c => c.DisplayName("LanneDor"));
            // CreateExisting wraps actions already declared on the invoice entry extension graph
            // instead of defining new ones, and giving each the same category keeps them together.
            var generate = context.ActionDefinitions.CreateExisting<LanneDorInvoiceEntry>(g => g.GenerateLanneDorLink, a => a.WithCategory(category));
            var pay = context.ActionDefinitions.CreateExisting<LanneDorInvoiceEntry>(g => g.PayWithLanneDor, a => a.WithCategory(category));
            var refresh = context.ActionDefinitions.CreateExisting<LanneDorInvoiceEntry>(g => g.RefreshLanneDorStatus, a => a.WithCategory(category));
            var retry = context.ActionDefinitions.CreateExisting<LanneDorInvoiceEntry>(g => g.RetryDeclinedLanneDor, a => a.WithCategory(category));
            var refund = context.ActionDefinitions.CreateExisting<LanneDorInvoiceEntry>(g => g.RefundLanneDor, a => a.WithCategory(category));
            var cancel = context.ActionDefinitions.CreateExisting<LanneDorInvoiceEntry>(g => g.VoidLanneDor, a => a.WithCategory(category));
            context.UpdateScreenConfigurationFor(screen => screen
                .WithCategories(categories => categories.Add(category))
                .WithActions(actions => { actions.Add(generate); actions.Add(pay); actions.Add(refresh); actions.Add(retry); actions.Add(refund); actions.Add(cancel); })
                .UpdateDefaultFlow(flow => flow.WithFlowStates(states =>
                {
                    states.Update<ARDocStatus.open>(state => state.WithActions(actions =>
                    {
                        actions.Add(generate, a => a.IsDuplicatedInToolbar()); actions.Add(pay); actions.Add(refresh); actions.Add(retry); actions.Add(refund); actions.Add(cancel);
                    }));
                    // Link generation, payment and retrying a decline are left out here, so those
                    // actions are not offered once the invoice is closed.
                    states.Update<ARDocStatus.closed>(state => state.WithActions(actions => { actions.Add(refresh); actions.Add(refund); actions.Add(cancel); }));
                })));
        }
    }
}
