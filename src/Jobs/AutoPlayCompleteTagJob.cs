/*
 * Marks shipping order lines that together make whole assembly sets. For each order found through
 * the base search, its lines without a BOM_SKU are matched to bom_detail rows by component SKU.
 * When every component of one assembly is present in quantities that give the same whole number of
 * sets, those lines get BOM_SKU set to that BOM_ID and COMPLETE_SET_QTY set to that number.
 * Problems are only logged, per order or per line, and the loop goes on; the changed entities are
 * committed by the base Execute after Handle returns.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Jobs
{
    /// <summary>
    /// 【API】自动播种完成标识
    /// </summary>
    public partial class AutoPlayCompleteTagJob : BaseJobService<PlayCompleteTagRequestDTO>
    {
        public AutoPlayCompleteTagJob(Quantum.Framework.IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
            : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// Supplies the three request values that the base class turns into In conditions on
        /// v_shipping_list; each may be a comma list, and a null or empty value adds no condition.
        /// </summary>
        protected override Dictionary<string, object> BuildSearch()
        {
            var dicRet = new Dictionary<string, object>
            {
                { "OWNER_ID", _requestParam.OWNER_ID },
                { "ORDER_TYPE_SC", _requestParam.ORDER_TYPE_SC },
                { "ORDER_STATUS_SC", _requestParam.ORDER_STATUS_SC }
            };
            return dicRet;
        }

        /// <summary>
        /// 请求货主(OWNER_ID可逗号分隔, 为空取全部)的组装件明细
        /// </summary>
        private List<bom_detail> GetBomDetails()
        {
            // A null or empty OWNER_ID gives an empty array, so the query returns assembly rows of
            // every owner; for "A,,B" the empty entry is dropped and only owners A and B match.
            var ownerIds = (_requestParam.OWNER_ID ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries);
            return _repo.GetByQuery<bom_detail>(x => ownerIds.Length == 0 || ownerIds.Contains(x.OWNER_ID), true, true);
        }

        protected override void Handle()
        {
            List<string> shippingOrderIds = GetShippingOrderIds();
            // Filled once for all found ids before the loop; each pass then calls Register for its
            // id before GetDetails is read.
            _shippingRelatedData.Fill(shippingOrderIds, new List<shipping_order>(), null, null, new List<shipping_order_detail>());
            var allBoms = GetBomDetails();
            foreach (var shippingOrderId in shippingOrderIds)
            {
                _shippingRelatedData.Register(shippingOrderId);
                // Only lines not yet tied to an assembly count. This list is built once per order,
                // so a line tagged in an earlier pass is still visited and its assembly is worked
                // out again from the same quantities.
                var details = _shippingRelatedData.GetDetails().Where(x => x.BOM_SKU.IsNullOrEmpty()).ToList();
                if (details.IsEmpty())
                {
                    AddErrorLog("出库单【" + shippingOrderId + "】没有查找到未成套出库明细");
                    continue;
                }
                var skuids = details.Select(x => x.SKU_ID).Distinct().ToList();
                var relatedboms = allBoms.Where(x => skuids.Contains(x.COMPONENT_SKU_ID)).ToList();
                foreach (shipping_order_detail shipdetail in details)
                {
                    var skuId = shipdetail.SKU_ID;
                    // A component must belong to exactly one loaded assembly row; zero or several
                    // matches only log an error for this line.
                    var bomDetail = relatedboms.Where(x => x.COMPONENT_SKU_ID == skuId).ToList();
                    if (bomDetail.IsEmpty())
                    {
                        this.AddErrorLog($"出库单【{ shippingOrderId}】行号【{shipdetail.LINE_ID}】未查找到组装件明细");
                        continue;
                    }
                    else if (bomDetail.Count > 1)
                    {
                        this.AddErrorLog($"出库单【{ shippingOrderId}】行号【{shipdetail.LINE_ID}】查找到{bomDetail.Count}条组装件明细");
                        continue;
                    }
                    var bomId = bomDetail.FirstOrDefault().BOM_ID;
                    var boms = relatedboms.Where(x => x.BOM_ID == bomId);
                    var bdSkuIds = boms.Select(x => x.COMPONENT_SKU_ID).ToList();
                    var bdDetails = details.Where(x => bdSkuIds.Contains(x.SKU_ID)).ToList();
                    var distinctSkuIdCount = bdDetails.Select(x => x.SKU_ID).Distinct().Count();
                    // Every component of the assembly must appear among this order's untagged
                    // lines; if one is missing, the distinct SKU count is lower and the line is
                    // skipped.
                    if (bdSkuIds.Count != distinctSkuIdCount)
                    {
                        this.AddErrorLog($"出库单【{ shippingOrderId}】行号【{shipdetail.LINE_ID}】对应的组装件的其他子件不全在改出库单中");
                        continue;
                    }
                    var CompleteQtyList = new List<decimal>();
                    foreach (var bdSkuId in bdSkuIds)
                    {
                        // All lines of one component are summed and divided by its per-set
                        // quantity. For example, if A needs 2 and 4 are ordered, and B needs 1 and
                        // 2 are ordered, the list holds 2 and 2.
                        var bdDetailsQty = bdDetails.Where(x => x.SKU_ID == bdSkuId).Sum(x => x.ORDER_QTY).Value;
                        var bdQty = boms.FirstOrDefault(x => x.COMPONENT_SKU_ID == bdSkuId).BOM_QTY;
                        CompleteQtyList.Add(bdDetailsQty / bdQty);
                    }
                    // The lines form sets only when all quotients are equal and whole. 2 and 2
                    // give COMPLETE_SET_QTY 2, while 1.5 and 2, or 1.5 throughout, go to the error
                    // branch and nothing is changed.
                    if (CompleteQtyList.Min() == CompleteQtyList.Max() && ((CompleteQtyList.Min()) % 1 == 0))
                    {
                        bdDetails.ForEach(item =>
                        {
                            item.BOM_SKU = bomId;
                            item.COMPLETE_SET_QTY = CompleteQtyList.Min();
                        });
                    }
                    else
                    {
                        this.AddErrorLog($"出库单【{ shippingOrderId}】行号【{shipdetail.LINE_ID}】对应的组装件明细在该出库单中未成整数套");
                    }
                }
            }
        }
    }
}
