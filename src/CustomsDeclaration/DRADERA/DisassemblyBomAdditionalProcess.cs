/*
 * Marks a shipping order when, after BOM disassembly, its detail lines hold assembled SKUs that
 * have BOM split control. Exceute stores the details. SetShippingUdf30 then keeps the groups whose
 * sku_rule has IS_ASSEMBLED "Y" and matches those SKU ids against BOM_ID on bom rows with
 * SPLIT_CONTORL "20". It appends the matched SKU ids to SO_UDF30 of that order's shipping_udf row
 * and commits the unit of work. SkuRules reads _details, so it only works after Exceute has set
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.CustomizedProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration.Dradera
{
    /// <summary>
    /// 出库单反拆分bom后续处理
    /// </summary>
    public class DisassemblyBomAdditionalProcess : IDisassemblyBomAdditionalProcess<shipping_order_detail>
    {

        private IWmsWorkContext _unity;
        private UnitOfWork<scmwmsContext> _unitOfWork;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public DisassemblyBomAdditionalProcess(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork)
        {
            this._unity = unity;
            this._unitOfWork = unitOfWork;
            this._repo = unity.Resolve<CrudRepositoryBase>();
        }
        CrudRepositoryBase _repo;
        /// <summary>
        /// 反拆分后的出库单明细
        /// </summary>
        private List<shipping_order_detail> _details;

        public void Exceute(List<shipping_order_detail> data)
        {
            // A null list returns before anything is changed or committed.
            if (data == null)
            {
                return;
            }
            _details = data;
            SetShippingUdf30();
            // The commit saves the SO_UDF30 change made on the tracked shipping_udf entity.
            _unitOfWork.Commit();
        }

        private List<sku_rule> _skuRules;

        private List<sku_rule> SkuRules
        {
            get
            {
                // Rules load once and are cached, but an empty result is queried again on the next
                // read.
                if (_skuRules.IsEmpty())
                {
                    var skuIds = _details.Select(x => x.SKU_ID).Distinct().ToList();
                    // The owner of the first detail filters the rules for all details, and an
                    // empty detail list makes First throw.
                    var ownerId = _details.First().OWNER_ID;
                    _skuRules = _repo.GetByQuery<sku_rule>(x => x.OWNER_ID == ownerId && skuIds.Contains(x.SKU_ID), true, false);
                }

                return _skuRules;
            }
        }

        /// <summary>
        /// 获取出库标记为不拆分的bom是否有维护拆分控制的
        /// </summary>
        private List<bom> GetOutboundSplitControlBoms()
        {
            List<string> bomIds = new List<string>();
            _details.GroupBy(c => c.SKU_ID).ForEach(item =>
            {
                // The group key is a SKU id, and it is added to bomIds only if a rule for the same
                // SKU has IS_ASSEMBLED "Y".
                if (SkuRules.Any(x => x.SKU_ID == item.Key && x.IS_ASSEMBLED == "Y"))
                {
                    bomIds.Add(item.Key);
                }
            });
            return _repo.GetByQuery<bom>(x => bomIds.Contains(x.BOM_ID) &&x.SPLIT_CONTORL == "20", true, false);
        }

        /// <summary>
        /// 维护th udf30组单据信息
        /// </summary>
        private void SetShippingUdf30()
        {
            var boms = GetOutboundSplitControlBoms();
            if (boms.IsEmpty())
                return;
            var skuIds = boms.Select(x => x.SKU_ID).Distinct().ToList();
            // Holds one entry per matching detail line, so a SKU on two lines appears twice.
            var matchedDetailOrders = _details.Where(x => skuIds.Contains(x.SKU_ID)).Select(x => x.SKU_ID).ToList();
            // 同一个单据多个bom
            var shippingUdf = _repo.GetByID<shipping_udf>(_details.FirstOrDefault()?.SHIPPING_ORDER_ID);
            // For example, SO_UDF30 "A" and matches S1, S1 give "A S1,S1".
            shippingUdf.SO_UDF30 += " " + string.Join(",", matchedDetailOrders);
        }
    }
}
