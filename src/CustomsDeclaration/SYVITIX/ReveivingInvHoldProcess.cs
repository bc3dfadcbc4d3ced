/*
 * Freezes newly received inventory: receipt history lines whose SKU_PROPERTY is "HOLD" are turned
 * into hold requests through InvHoldService and submitted in one ExecuteHold call together with
 * their lot attributes. The constructor resolves its dependencies from the work context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.IntegrationWf;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.CustomsDeclaration.SYVITIX
{
    public class ReveivingInvHoldProcess : IDataProcessor<receipt_detail_history>
    {
        private CrudRepositoryBase repo;
        private BaseService autofillService;
        private CacheReceiptRelatedData relatedData;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private IWmsWorkContext unity;
        private InvHoldService invHoldService;

        public ReveivingInvHoldProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            relatedData = unity.Resolve<CacheReceiptRelatedData>();
            unitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            invHoldService = unity.Resolve<InvHoldService>();
            // Any BaseService fills the audit fields; the hold service is one.
            autofillService = invHoldService;
        }

        public void Exceute(List<receipt_detail_history> data)
        {
            // A null or empty list, or one with no HOLD line, ends the call without any hold.
            if (data == null || !data.Any() || !data.Any(p => p.SKU_PROPERTY == "HOLD"))
            {
                return;
            }

            List<receipt_detail_history> matchData = data.Where(p => p.SKU_PROPERTY == "HOLD").ToList();

            // Every hold built in this call shares one timestamp string, accurate to the second.
            var operateInfo = DateTime.Now.ToString("yyyyMMddHHmmss");
            List<InvHoldEditDTO> invHoldEditDTOs = new List<InvHoldEditDTO>();
            Dictionary<string, lot_attribute> utilizeLotAttribute = new Dictionary<string, SCM.WMS7.Model.Models.lot_attribute>();

            foreach (receipt_detail_history receipt in matchData)
            {
                invHoldEditDTOs.Add(invHoldService.BuildInvHold(receipt, "NewSku", "新品冻结", operateInfo, "FromSystem"));
                // Only the first line of each LOT supplies its lot attribute, so lines sharing a
                // lot add one attribute while each still adds its own hold.
                if (!utilizeLotAttribute.ContainsKey(receipt.LOT))
                {
                    utilizeLotAttribute.Add(receipt.LOT, WmsAutoMapper.Mapper.Map<receipt_detail_history, lot_attribute>(receipt));
                }
            }

            // Example: three HOLD lines on lots L1, L1 and L2 give three hold DTOs and two lot
            // attributes.
            invHoldService.ExecuteHold(invHoldEditDTOs, utilizeLotAttribute.Values.ToList());
        }
    }
}
