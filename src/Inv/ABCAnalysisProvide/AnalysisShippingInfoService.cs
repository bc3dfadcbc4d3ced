using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv.ABCAnalysisProvide.AnalysisData;

namespace SCM.WMS7.Service.Inv.ABCAnalysisProvide
{
    /// <summary>
    /// The shipping-side data of an ABC analysis (picks, receiving), read through the work context it
    /// is built with, for the request, filter and rule given to Init.
    /// </summary>
    public class AnalysisShippingInfoService
    {
        private readonly IWmsWorkContext unity;
        private ABCExecuteAnalysisEditDTO request;
        private QueryModel filter;
        private abc_rule rule;

        public AnalysisShippingInfoService(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public void Init(ABCExecuteAnalysisEditDTO request, QueryModel filter, abc_rule rule)
        {
            this.request = request;
            this.filter = filter;
            this.rule = rule;
        }

        /// <summary>The picks of the period, one entry per owner and SKU.</summary>
        public List<AnalysisPickDTO> GetPicks()
        {
            var processor = new AnalysisPickProcessor(unity.Resolve<CrudRepositoryBase>());
            processor.Init(request, filter, rule);
            return processor.Analysis();
        }

        /// <summary>The replenishment frequency of the period, keyed by owner and SKU.</summary>
        public Dictionary<string, AnalysisRepDTO> GetReps()
        {
            var processor = new AnalysisRepProcessor(unity.Resolve<CrudRepositoryBase>());
            processor.Init(request, filter, rule);
            return processor.Analysis();
        }

        /// <summary>The receiving of the period, keyed by owner and SKU.</summary>
        public Dictionary<string, AnalysisRdhDTO> GetRDHs()
        {
            var processor = new AnalysisRdhProcessor(unity.Resolve<CrudRepositoryBase>());
            processor.Init(request, filter, rule);
            return processor.Analysis();
        }
    }
}
