/*
 * Builds the pick-detail view for one LPN. It loads the LPN's allocated shipping picks, optionally
 * narrowed by _queryModel, along with its in-stock inventory and the matching order-line and UDF
 * rows. Each pick becomes a ShippingOrderPickDetailEditCY row. Any named extensions then run over
 * the rows, and converted descriptions are set on them. The result is an anonymous object that
 * pairs the rows with an LPN status derived from inventory versus allocated quantities.
 * CalcLpnEmpty applies the same per-SKU comparison to prebuilt dictionaries and returns a bool.
 */
using Autofac;
using Newtonsoft.Json;
using Quantum.Applications.Model;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Attributes;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Extensions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Contract.Common;
using SCM.WMS7.DTO.Api.PELRIREL;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.ApplicationService.Resolve;
using SCM.WMS7.Service.Common.DTOExtenstion;
using SCM.WMS7.Service.Entity;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class PELRIRELService : BaseService, ICYTJFService, IAppService, ICustomizedAllocateStrategy
    {

        public object GetShippingPickDetailByLpn(string lpnId, string extension)
        {
            // Only picks with a positive allocated quantity count. The query stays deferred so the
            // optional _queryModel filter is folded in before it is materialised.
            var pickList = _repo.GetQueryableByQuery<shipping_pick_detail>(p => p.LPN_ID == lpnId && p.ALLOCATED_QTY > Convert.ToDecimal(0), false);
            if (_queryModel != null) pickList = pickList.Where(_queryModel);

            var pickDetailList = pickList.ToList();
            // Returns null rather than an empty result when the LPN has no allocated picks.
            if (!pickDetailList.Any()) return null;


            var invList = _repo.GetByQuery<vinventory_std>(p => p.LPN_ID == lpnId && p.INV_QTY > Convert.ToDecimal(0), true, false);
            // Returns null as well when the LPN holds no inventory with a positive quantity.
            if (invList == null || !invList.Any()) return null;

            var orderIds = pickDetailList.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
            // Every pick must carry an ORDER_LINE_ID, because .Value throws on null.
            var lineIds = pickDetailList.Select(p => p.ORDER_LINE_ID.Value).Distinct().ToList();
            // Order ids and line ids are matched as two separate sets, so extra order/line pairs
            // may load; the exact pair is matched again per pick below.
            var odList = _repo.GetByQuery<shipping_order_detail>(p => orderIds.Contains(p.SHIPPING_ORDER_ID) && lineIds.Contains(p.LINE_ID), true, false);
            var udfList = _repo.GetByQuery<shipping_detail_udf>(p => orderIds.Contains(p.SHIPPING_ORDER_ID) && lineIds.Contains(p.LINE_ID) && !string.IsNullOrWhiteSpace(p.SOD_UDF16), true, false);
            // A single SOD_UDF16 value, from the first UDF row that has one, is shared by every
            // output row.
            var sod16 = udfList.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.SOD_UDF16))?.SOD_UDF16;
            var list = new List<ShippingOrderPickDetailEditCY>();
            var groups = pickDetailList.GroupBy(p => new
            {
                p.SHIPPING_ORDER_ID,
                p.ORDER_LINE_ID
            }).ToDictionary(k => k.Key, v => v.ToList());
            foreach (var orderGrp in groups)
            {
                var udf = udfList.FirstOrDefault(du => du.SHIPPING_ORDER_ID == orderGrp.Key.SHIPPING_ORDER_ID && du.LINE_ID == orderGrp.Key.ORDER_LINE_ID);
                // udfList only holds rows with a non-blank SOD_UDF16, so picks whose order line
                // lacks one are left out of the result.
                if (udf == null) continue;
                foreach (var pick in orderGrp.Value)
                {
                    // SOD_UDF30 carries, as a string, the summed AVAILABLE_QTY of inventory on the
                    // same LPN, owner and SKU.
                    var detail = new ShippingOrderPickDetailEditCY()
                    {
                        SHIPPING_ORDER_ID = orderGrp.Key.SHIPPING_ORDER_ID,
                        PICK_ID = pick.PICK_ID,
                        ORDER_STATUS_SC = pick.ORDER_STATUS_SC.ToString(),
                        OWNER_ID = pick.OWNER_ID,
                        SKU_OWNER_ID = pick.SKU_OWNER_ID,
                        SKU_ID = pick.SKU_ID,
                        SKU_NAME = pick.SKU_NAME,
                        ORDER_QTY = odList.FirstOrDefault(p => p.SHIPPING_ORDER_ID == pick.SHIPPING_ORDER_ID && p.LINE_ID == pick.ORDER_LINE_ID)?.ORDER_QTY,
                        ALLOCATED_QTY = pick.ALLOCATED_QTY,
                        PICKED_QTY = pick.PICKED_QTY,
                        SHIPPED_QTY = pick.SHIPPED_QTY,
                        SOD_UDF16 = sod16,
                        SOD_UDF11 = udfList.FirstOrDefault(p => p.SHIPPING_ORDER_ID == pick.SHIPPING_ORDER_ID && p.LINE_ID == pick.ORDER_LINE_ID)?.SOD_UDF11,
                        SOD_UDF30 = invList.Where(n => n.LPN_ID == pick.LPN_ID && n.OWNER_ID == pick.OWNER_ID && n.SKU_ID == pick.SKU_ID).Sum(n => n.AVAILABLE_QTY).ToString()
                    };
                    list.Add(detail);
                }
            }

            var applicationService = _unity.Resolve<BaseInfoService>();
            // Does nothing when extension is null or empty.
            AddExtension(extension, applicationService, list);
            list.SetConvertDescription(_unity);
            return new
            {
                LpnStatus = CalcLpnStatus(invList, list),
                PickDetailList = list
            };
        }

        /// <summary>
        /// 扩展过滤方法
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="extension">扩展类名</param>
        /// <param name="service">当前请求服务实例</param>
        /// <param name="data">返回值</param>
        private void AddExtension<T>(string extension, BaseInfoService service, List<T> data)
        {
            if (!string.IsNullOrEmpty(extension))
            {
                var extensions = service.GetExtensionFactory().CreateInstance<T>(extension);
                foreach (var soe in extensions)
                {
                    // Each extension receives the repository and the same list, so it can change
                    // the rows before descriptions are converted.
                    soe.Extend(_repo, data);
                }
            }
        }

        /// <summary>
        /// Per SKU, inventory is the sum of GetDecReduce over INV_QTY and PICKED_QTY, compared with
        /// the summed allocated quantity. For example, inventory A=10 with allocated A=10 gives 满盘.
        /// Inventory A=10 with allocated A=6 gives 半盘. An extra inventory SKU B that has no picks
        /// also gives 半盘.
        /// </summary>
        private string CalcLpnStatus(List<vinventory_std> invList, List<ShippingOrderPickDetailEditCY> detailList)
        {
            var invGrps = invList.GroupBy(p => p.SKU_ID).ToDictionary(s => s.Key, v => v.Sum(s => CommonMethod.GetDecReduce(new decimal?[] { s.INV_QTY, s.PICKED_QTY })));
            var allocateSkuGrps = detailList.GroupBy(p => p.SKU_ID).ToDictionary(s => s.Key, v => v.Sum(s => s.ALLOCATED_QTY));

            if (invGrps.Keys.Any(p => !allocateSkuGrps.Keys.Contains(p))) return LPN_STATUS.半盘.ToString();
            foreach (var item in invGrps)
            {
                if (allocateSkuGrps.ContainsKey(item.Key) && item.Value > allocateSkuGrps[item.Key]) return LPN_STATUS.半盘.ToString();
            }
            return LPN_STATUS.满盘.ToString();
        }

        /// <summary>
        /// Returns true only when every inventory SKU appears in pickGrps with a value at least as
        /// large. SKUs that appear only in pickGrps are ignored.
        /// </summary>
        private bool CalcLpnEmpty(Dictionary<string, decimal> invGrps, Dictionary<string, decimal> pickGrps)
        {
            if (invGrps.Keys.Any(p => !pickGrps.Keys.Contains(p))) return false;
            foreach (var item in invGrps)
            {
                if (pickGrps.ContainsKey(item.Key) && item.Value > pickGrps[item.Key]) return false;
            }
            return true;

        }
    }
}
