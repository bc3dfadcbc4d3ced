/*
 * Validates a cancel-pick request against cached shipping order data. Init records the order and
 * pick ids and registers the order with the cache. Exceute loads the matching pick details and
 * rejects the request when none are found or any has no picked quantity. GetProcessData then maps
 * each pick detail to its picked quantity and registers the affected order lines with the cache.
 * Calls go Init, Exceute, GetProcessData, because each reads what the previous one set.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.TALNEDOR
{
    /// <summary>
    /// 取消拣货简易逻辑处理类
    /// </summary>
    public class CancelShippingPickGenerateDataProcess : IGenerateShippingPickDetailProcess, ICommandProcessor
    {

        private IWmsWorkContext unity;

        private CacheShippingOrderRelatedData relatedData;
        private CrudRepositoryBase repo;


        /// <summary>
        /// The cache and the repository both come from the work context.
        /// </summary>
        public CancelShippingPickGenerateDataProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.relatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }
        private List<string> pickIds;
        private string orderId;
        private string skuId;

        private List<shipping_pick_detail> picks;

        public void Init(string orderId, List<string> pickIds)
        {
            this.pickIds = pickIds;
            this.orderId = orderId;
            relatedData.Register(orderId);
        }

        public void Exceute()
        {
            this.InitPicks();
            this.Validate();
        }

        private void InitPicks()
        {
            // Ids with no cached pick are dropped silently; only an empty result is rejected.
            this.picks = this.relatedData.GetPicks(a => pickIds.Contains(a.PICK_ID));
        }

        private void Validate()
        {
            this.CheckHasPickDetail();
            this.CheckPickedQty();
        }

        private void CheckHasPickDetail()
        {
            if (picks == null || !picks.Any())
            {
                throw new BusinessException(C.R("拣货明细不存在"));
            }
        }
        private void CheckPickedQty()
        {

            // A null picked quantity counts as 0, and a single such pick fails the whole request.
            if (picks.Any(a => (a.PICKED_QTY ?? 0) <= 0))
            {
                throw new BusinessException(string.Format(C.R("不是拣货、部分拣货状态不允许取消拣货")));
            }
        }

        public Dictionary<shipping_pick_detail, Decimal> GetProcessData()
        {
            var pickToPickQtyMap = CalcPickedQty();

            // ORDER_LINE_ID must be set on every pick, because .Value throws otherwise; Distinct
            // registers each line only once.
            relatedData.RegisterLines(pickToPickQtyMap.Select(n => n.Key.ORDER_LINE_ID.Value).Distinct().ToArray());

            return pickToPickQtyMap;
        }

        private Dictionary<shipping_pick_detail, Decimal> CalcPickedQty()
        {

            // Groups by the pick detail itself, so each key maps to the sum of PICKED_QTY over its
            // occurrences; a detail listed once with 5 picked maps to 5.
            return this.picks.GroupBy(a => a).ToDictionary(p => p.Key, p => p.Sum(a => (a.PICKED_QTY ?? 0)));

        }


    }
    
}
