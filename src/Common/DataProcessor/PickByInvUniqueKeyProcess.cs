/*
 * Picks against the single inventory record whose configured unique field equals a given key. It
 * loads that inventory, gathers the shipping order's detail lines that match its SKU, owner and
 * lot attributes, and passes both to AllocationProcessor to build pick details. Callers must call
 * Init, then SetRelatedData, then GetProcessData, because each step reads the fields the previous
 * one set. Apart from the null-field check, the business checks run only in GetProcessData, so the
 * lookups tolerate missing or duplicate inventory and leave the errors until then.
 */
namespace SCM.WMS7.Service.Common.DataProcessor
{
    using Dapper;
    using Quantum.Framework;
    using Quantum.FrameWorkCore;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.WebUI;
    using SCM.WMS7.DTO.Api;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common.Cache;
    using SCM.WMS7.Service.Common.Processor.OrderProcessor;
    using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
    using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.StorePickStockupGenerateProcess;
    using SCM.WMS7.Service.Tool;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public partial class PickByInvUniqueKeyProcess : IGenerateShippingAllocateDetailProcess
    {
        private CacheShippingOrderRelatedData relatedData;
        private CrudRepositoryBase repo;
        private IWmsWorkContext unity;

        private decimal qty;
        private string shippingOrderId;
        private string field;
        private string uniqueKey;

        private List<vinventory> invs;
        private List<v_shipping_detail_list> details;
        private AllocationProcessor allocationProc;

        /// <summary>
        /// First matched inventory, or null when nothing matched. It only identifies the record
        /// reliably once CheckInvUnique has ruled out several matches.
        /// </summary>
        private vinventory UniqueInv => invs.FirstOrDefault();

        public PickByInvUniqueKeyProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.relatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            this.allocationProc = unity.Resolve<AllocationProcessor>();
        }

        /// <summary>
        /// 库存唯一码对应的库存: 唯一字段(库存字段名)等于唯一码的库存
        /// </summary>
        private void SetUniqueInvs()
        {
            // The caller's field is mapped to the inventory column name first, so CheckField
            // rejects a null mapping before any query is built.
            InitField();
            CheckField();
            // A single equality condition on the mapped field. Several returned rows show up later
            // as invs.Count > 1 and are rejected as non-unique.
            var search = CommonMethod.BuildSearchParameters(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = field, Value = uniqueKey });
            invs = repo.GetByPage<vinventory>(search).ToList();
        }

        public void Init(string shippingOrderId, decimal qty, InvUniqueDTO invUnique)
        {
            this.qty = qty;
            this.field = invUnique.InvField;
            this.uniqueKey = invUnique.UniqueKey;
            this.shippingOrderId = shippingOrderId;
        }

        public void SetRelatedData()
        {
            SetUniqueInvs();
            SetDetail();
        }

        public List<ShippingPickDetailQueryDTO> GetProcessData()
        {
            // Throws BusinessException at the first failed check, so allocation never receives an
            // empty or ambiguous inventory list or an empty detail list.
            Validation();
            return allocationProc.GenerateShippingPickDetails(details.Map<List<v_shipping_detail_list>, List<shipping_order_detail>>(), invs, qty, false);
        }

        private void Validation()
        {
            // The order matters here: CheckHasInv must run before CheckInvAllowPickedQty, which
            // dereferences UniqueInv.
            CheckHasInv();
            CheckInvUnique();
            CheckInvAllowPickedQty();
            CheckHasDetail();
            CheckDetailAllowPickedQty();
        }

        private void InitField()
        {
            field = CommonMethod.GetInvUniqueKeyField(field);
        }

        private void SetDetail()
        {
            details = new List<v_shipping_detail_list>();
            // With no inventory, details stays empty. CheckHasInv then reports the missing
            // inventory before CheckHasDetail can report missing details.
            if (UniqueInv == null) return;

            relatedData.Register(shippingOrderId, null);
            // Keeps lines whose order status is in the listed set and whose SKU and owner equal
            // the inventory's.
            List<v_shipping_detail_list> aboutDetails = relatedData.GetVDetails()
                .Where(a => new List<int>{10, 15, 25, 55}.Contains(a.ORDER_STATUS_SC))
                .Where(a => a.SKU_ID == UniqueInv.SKU_ID && a.OWNER_ID == UniqueInv.OWNER_ID)
                .ToList();
            if (!aboutDetails.Any()) return;

            // The inventory's lot attributes, used as the reference that each candidate detail is
            // compared against.
            var inv = UniqueInv.Map< vinventory,LotAttributeDTO>();

            foreach (v_shipping_detail_list detail in aboutDetails)
            {
                var detailLot = WmsAutoMapper.Mapper.Map<LotAttributeDTO>(detail);
                // A detail is kept only when CommonMethod.Compare accepts its lot attributes
                // against the inventory's across every LotAttributeDTO property.
                if (CommonMethod.Compare(detailLot, inv, typeof(LotAttributeDTO).GetProperties(), true)) details.Add(detail);
            }
        }

        public string GetUniqueInvSkuId()
        {
            return UniqueInv?.SKU_ID;
        }

        private void CheckField()
        {
            if (field == null) throw new BusinessException(C.R("库存唯一字段为空，请检查"));
        }

        private void CheckHasInv()
        {
            if (invs.Count == 0) throw new BusinessException(string.Format(C.R("[{0}]:{1}库存不存在，请检查"), field, uniqueKey));
        }

        private void CheckInvUnique()
        {
            if (invs.Count > 1) throw new BusinessException(string.Format(C.R("[{0}]:{1}库存唯一码不唯一，请检查"), field, uniqueKey));
        }

        private void CheckHasDetail()
        {
            if (details == null || !details.Any()) throw new BusinessException(string.Format(C.R("[{0}]:{1}库存未匹配到可拣货的出库明细信息，请检查"), field, uniqueKey));
        }

        private void CheckDetailAllowPickedQty()
        {
            // Remaining pickable quantity summed over the matched details. For example, lines
            // (order 10, picked 2, allocated 3, shipped 0) and (4, 0, 0, 0) give 5 + 4 = 9, so a
            // qty of 10 throws and a qty of 9 passes.
            decimal? allowPickQty = details.Sum(a => (a.ORDER_QTY - a.PICKED_QTY - a.ALLOCATED_QTY - a.SHIPPED_QTY));
            if (allowPickQty < qty) throw new BusinessException(string.Format(C.R("拣货量{0}已经超过明细待拣货数量{1}，请检查"), qty, allowPickQty));
        }

        private void CheckInvAllowPickedQty()
        {
            // For example, AVAILABLE_QTY 3 with qty 5 throws, while equal quantities pass.
            if (UniqueInv.AVAILABLE_QTY < qty) throw new BusinessException(string.Format(C.R("[{0}]:{1}库存可用量{2}小于拣货量{3}，请检查"), field, uniqueKey, UniqueInv.AVAILABLE_QTY, qty));
        }
    }
}
