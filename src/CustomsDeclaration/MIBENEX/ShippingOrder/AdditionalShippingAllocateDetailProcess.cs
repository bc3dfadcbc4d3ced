/*
 * Records the pick IDs of the shipping pick details it receives, so a pick-addition step can read
 * them back through PickIds.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;
using System.Linq;
namespace SCM.WMS7.Service.CustomsDeclaration.MIBENEX.ShippingOrder
{
    public class AdditionalShippingAllocateDetailProcess : IPickAdditionProcess, IDataProcessor<shipping_pick_detail>
    {
       public List<string> PickIds { get; private set; }

        public Dictionary<shipping_pick_detail, decimal> Data
        {
            get;set;
        }

        public void Exceute(List<shipping_pick_detail> data)
        {
            // PickIds is replaced on each call, with one entry per detail in input order and
            // duplicates kept.
            PickIds = data.Select(x=>x.PICK_ID).ToList();
        }

        public void SetSplitPickedIds(Dictionary<string, string> splitPickIds)
        {
        }
    }
}
