/*
 * Replaces substitute SKUs on a new shipping order's lines with the main SKU of their substitution
 * group. Init registers the order and line in the shared order data that Order, Details and
 * DetailUdfs read from. Execute validates the order and loads the substitution rows for the groups
 * of the order's SKUs. For each line it finds a row whose SKU_ID2 to SKU_ID10 holds the line's
 * SKU, saves the old SKU id and name into the line's UDF2 and UDF3, and writes SKU_ID1 and its
 * name onto the line.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ExceptionEx.Store.FileException;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Paging;
using SCM.WMS7.DTO.Po;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Cache;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Extension;
using SCM.WMS7.Service.Euro.CacheData;
using SCM.WMS7.Service.Euro.ProcessService.Outbound;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Order;
using SCM.WMS7.Service.Po;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;

namespace SCM.WMS7.Service.CustomsDeclaration.Dalvavex
{
    public class SkuReplacePrcocess
    {
        private CacheShippingOrderRelatedData _orderRelatedData;
        private CacheOwnerInfo _ownerInfo;
        private CrudRepositoryBase _repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public SkuReplacePrcocess(CrudRepositoryBase repo, CacheShippingOrderRelatedData orderRelatedData, CacheOwnerInfo ownerInfo)
        {
            this._repo = repo;
            this._orderRelatedData = orderRelatedData;
            this._ownerInfo = ownerInfo;
        }

        /// <summary>
        /// Substitution rows of the groups used by the order's SKUs; stays null when no SKU has a
        /// group.
        /// </summary>
        private System.Collections.Generic.List<sku_replace> SkuReplaces;

        public void Init(string OrderId,decimal lineId)
        {
            // Must run before Execute, since Order, Details and DetailUdfs all read from this
            // registered order data.
            _orderRelatedData.Register(OrderId);
            _orderRelatedData.RegisterLines(lineId);
        }

        private string OrderId => _orderRelatedData.OrderId;

        private shipping_order Order => _orderRelatedData.GetOrder();

        private System.Collections.Generic.List<shipping_order_detail> Details => _orderRelatedData.GetDetails();

        private System.Collections.Generic.List<shipping_detail_udf> DetailUdfs => _orderRelatedData.GetDetailUdfs();

        public void Execute()
        {
            // Order-level failures throw and stop everything; line-level failures are caught in
            // Process.
            CheckOrder();
            PreData();
            Process();
        }

        private void Process()
        {
            foreach (shipping_order_detail detail in Details)
            {
                // A failing line is logged and skipped, so the remaining lines are still
                // processed.
                try
                {
                    CheckDetail(detail);
                    // CheckDetail has already ensured that the SKU rule exists and has a group.
                    string group = _ownerInfo.GetSkuRule(detail.OWNER_ID, detail.SKU_ID).SUBSTITUTE_CODE_GROUP;
                    // The line's SKU must appear in SKU_ID2 to SKU_ID10 of a row in its group;
                    // SKU_ID1 is not searched, as it is the replacement.
                    var skuReplace = SkuReplaces?.FirstOrDefault(x => x.SUBSTITUTE_CODE_GROUP == group
                      && (x.SKU_ID2 == detail.SKU_ID || x.SKU_ID3 == detail.SKU_ID || x.SKU_ID4 == detail.SKU_ID || x.SKU_ID5 == detail.SKU_ID || x.SKU_ID6 == detail.SKU_ID || x.SKU_ID7 == detail.SKU_ID || x.SKU_ID8 == detail.SKU_ID || x.SKU_ID9 == detail.SKU_ID || x.SKU_ID10 == detail.SKU_ID));
                    if (skuReplace == null)//没有替代料关系可替代
                    {
                        throw new BusinessException("替代料分组代码" + group + "不存在或者货品代码2-10未维护货品" + detail.SKU_ID);
                    }
                    // The old SKU is recorded before ReplaceDetailSku overwrites it. Example: a
                    // line with SKU B, found in SKU_ID3 of a row whose SKU_ID1 is A, keeps B in
                    // SOD_UDF2 and becomes A.
                    RecordSkuToUdf(detail);
                    ReplaceDetailSku(detail, skuReplace);
                }
                catch (Exception ex)
                {
                    LogEx.LogError(ex.Message);
                }
            }
        }

        private void CheckOrder()
        {
            if (Order == null)
            {
                throw new BusinessException("订单【" + OrderId + "】,数据不存在或已删除");
            }
            else if (Order.ORDER_STATUS_SC != DTO.Enum.OrderStatus.New)
            {
                throw new BusinessException("订单【" + OrderId + "】,非开放状态");
            }
            else if (Details.IsEmpty())
            {
                throw new BusinessException("订单【" + OrderId + "】不存在订单明细");
            }
        }

        private void CheckDetail(shipping_order_detail detail)
        {
            var skuRule = _ownerInfo.GetSkuRule(detail.OWNER_ID, detail.SKU_ID);
            if (skuRule == null)
            {
                throw new BusinessException("SKU【" + detail.SKU_ID + "】不存在");
            }
            if (skuRule.SUBSTITUTE_CODE_GROUP.IsNullOrEmpty())
            {
                throw new BusinessException($"明细【{detail.LINE_ID}】SKU【{detail.SKU_ID}】未维护替代料分组代码");
            }

        }

        private void PreData()
        {
            string[] skuIds = Details.Select(x => x.SKU_ID).Distinct().ToArray();
            // SKU info for the distinct SKUs is cached before the rules are read from ownerInfo.
            _ownerInfo.CacheOutboundSkuInfoWithReps(Order.OWNER_ID, skuIds);

            // Lines without a group add nothing here, and CheckDetail rejects them later.
            System.Collections.Generic.List<string> groups = _ownerInfo.GetSkuRules(Order.OWNER_ID, skuIds).Select(x => x.SUBSTITUTE_CODE_GROUP).RemoveNull().Distinct().ToList();
            if (!groups.IsEmpty())
            {
                SkuReplaces = _repo.GetByIDs<sku_replace>(x => x.SUBSTITUTE_CODE_GROUP, groups, false);
            }
        }

        private void RecordSkuToUdf(shipping_order_detail detail)
        {
            var udf = DetailUdfs.FirstOrDefault(x => x.LINE_ID == detail.LINE_ID);
            udf.SOD_UDF2 = detail.SKU_ID;
            udf.SOD_UDF3 = detail.SKU_NAME;
        }

        private void ReplaceDetailSku(shipping_order_detail detail, sku_replace skuReplace)
        {
            detail.SKU_ID = skuReplace.SKU_ID1;
            detail.SKU_NAME = skuReplace.SKU_NAME1;
        }
    }
}
