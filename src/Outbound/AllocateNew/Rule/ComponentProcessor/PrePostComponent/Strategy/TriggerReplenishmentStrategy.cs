/*
 * Post step that hands replenishment data to the allocation's trigger: Init sets the template id,
 * then DoProcess passes the first order's detail, that template id and the distinct locations of
 * all allocation results. It returns without doing anything when there are no results or no
 * trigger is set, and First throws when OrderInfos is empty.
 */
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum.Callback;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.PrePostComponent.Strategy
{
    public class TriggerReplenishmentStrategy:PostStrategyChain
    {
        private AllocateInfo allocateInfo;
        public TriggerReplenishmentStrategy(AllocateInfo allocateInfo)
        {
            this.allocateInfo = allocateInfo;
        }

        private string replenishmentTemplateId;
        public void Init(string replenishmentTemplateId)
        {
            this.replenishmentTemplateId = replenishmentTemplateId;
        }

        protected override void DoProcess()
        {
            if (allocateInfo.ResultDatas.IsEmpty() || allocateInfo.TriggerReplenishment == null)
            {
                return;
            }
          
            allocateInfo.TriggerReplenishment.Init(allocateInfo.OrderInfos.First().OrderDetail,replenishmentTemplateId,allocateInfo.ResultDatas.Select(n=>n.Inv.LOC).Distinct().ToList());
        }
    }
}
