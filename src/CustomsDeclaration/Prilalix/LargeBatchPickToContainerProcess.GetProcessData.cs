/*
 * Spreads a picked quantity over the pick detail rows of the given pick ids, oldest first. Each
 * row takes at most its allocated quantity. Init supplies the ids and quantity, and GetProcessData
 * returns each row with its share.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Prilalix
{
    public class LargeBatchPickToContainerProcess : Common.ShippingWaveStockupModeStrategy.Store.IGenerateShippingPickDetailProcess
    {
        private IWmsWorkContext unity;

        private CrudRepositoryBase repo;

        private decimal pickedQty;

        private List<string> pickIds;

        public LargeBatchPickToContainerProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
        }

        public void Init(List<string> pickIds, decimal pickedQty)
        {
            this.pickIds = pickIds;
            this.pickedQty = pickedQty;
        }

        private void CheckPickQty()
        {
            // Zero and negative quantities are rejected before the database is queried.
            if (pickedQty <= 0)
                throw new BusinessException($"拣货量[{pickedQty}]必须大于0");
        }

        public Dictionary<shipping_pick_detail, decimal> GetProcessData()
        {
            CheckPickQty();
            var data = new Dictionary<shipping_pick_detail, decimal>();
            var vaildStatus =new int[] { OrderStatus.New, OrderStatus.PartPicked, OrderStatus.PartShipped };//有效状态集合
            // Only rows in New, PartPicked or PartShipped status with allocated stock are kept,
            // ordered by creation date; the async query is waited on synchronously.
            var pickDetails = repo.GetByQueryAsync<Model.Models.shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID) && vaildStatus.Contains(n.ORDER_STATUS_SC)).Result.OrderBy(sp => sp.CREATED_DATE).Where(n=>n.ALLOCATED_QTY>0).ToList();
            var qty = pickedQty;
            foreach (var detail in pickDetails)
            {
                // Example: allocated 5, 3, 4 and picked 7 gives the first row 5 and the second 2,
                // then the loop stops.
                var currentQty = Math.Min(detail.ALLOCATED_QTY.GetValueOrDefault(), qty);
                if (currentQty <= 0)
                    continue;
                data.Add(detail,currentQty);
                qty -= currentQty;
                if (qty == 0)
                    break;
            }
            // Example: picked 15 against allocated 5, 3, 4 leaves 3 unassigned and throws,
            // reporting 12 as the pickable quantity.
            if (qty > 0) 
                throw new BusinessException($"拣货量[{pickedQty}]超过可拣货量[{pickDetails.Sum(n => n.ALLOCATED_QTY)}]");
            return data;
        }
    }
}
