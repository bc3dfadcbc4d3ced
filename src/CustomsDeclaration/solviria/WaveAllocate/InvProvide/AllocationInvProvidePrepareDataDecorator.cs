/*
 * Passes the wrapped provider's inventory rows to a wave data processor and then returns that same
 * list.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.AdditionalProcess;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.InvProvide
{
    public class AllocationInvProvidePrepareDataDecorator : AllocationInvProvideDecorator
    {
        private IWaveDataProcessor prepareDataProcessor;
        public void SetWaveDataInvPrepareData(IWaveDataProcessor prepareDataProcessor)
        {
            this.prepareDataProcessor = prepareDataProcessor;
        }

        public override List<vinventory> GetInvs(List<string> skuIds)
        {
            if (provide == null) { return new List<vinventory>(); }
            List<vinventory> invs = provide.GetInvs(skuIds);
            // SetWaveDataInvPrepareData must be called first, because the processor is used
            // without a null check; empty lists are passed to it too.
            this.prepareDataProcessor.ExceuteAllocateInvs(invs);
            return invs;
        }
    }
}
