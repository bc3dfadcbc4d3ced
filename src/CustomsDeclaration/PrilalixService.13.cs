/*
 * Reads the pick rows of one shipping order from the v_shipping_pick_list view and filters them by
 * optional location, SKU, zone and lot attributes. The rows can be merged into groups keyed by
 * chosen field values, and the caller can step to a neighbouring location. Pick then runs a manual
 * pick over chosen pick ids by setting up a DefaultPickGenerateDataProcess and passing it to
 * PickAppService. SearchShippingDetails lists picked rows, adds line UDF values and the order line
 * remark to each, and keeps one row per order, owner, SKU and remark. Both searches return null,
 * not an empty list, when nothing matches.
 */
using System;
using System.Collections.Generic;
using Quantum.Applications;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.DataContext;
using SCM.WMS7.Model.Models;
using System.Linq;
using Quantum.Framework;
using Quantum.Framework.Core.Extensions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.GenerateShippingPickProcess;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class PrilalixService : BaseService, IPrilalixService
    {
        #region 已配置待扫描查询
        #endregion

        #region 根据工单，货品查询拣货数据 简体
        /// <summary>
        /// Only rows with a positive allocated quantity are read, so lines that are fully picked or
        /// never allocated drop out. The result is ordered by logical location and then by
        /// location, both before and after grouping.
        /// </summary>
        public List<PickDetailGroupDTO> SearchPickDetails(string orderId, string loc, string skuId, List<string> groupFileds, string nextVal, LotAttributeEditDTO lot, string zoneId)
        {
            var queryable = _repo.GetQueryableByQuery<v_shipping_pick_list>(p => p.SHIPPING_ORDER_ID == orderId && p.ALLOCATED_QTY > 0, false);
            var queryModel = new QueryModel();
            // When nextVal is given, the location filter is skipped on purpose. ProcessNextLoc has
            // to see every location of the order to find the neighbour of loc, and filtering down
            // to loc would leave only loc itself.
            if (!string.IsNullOrWhiteSpace(loc) && string.IsNullOrWhiteSpace(nextVal))
            {
                queryModel.Items.Add(new ConditionItem { Field = "LOC", Method = QueryMethod.EqualTo, Value = loc });
            }
            if (!string.IsNullOrWhiteSpace(skuId))
            {
                queryModel.Items.Add(new ConditionItem { Field = "SKU_ID", Method = QueryMethod.EqualTo, Value = skuId });
            }
            if (!string.IsNullOrWhiteSpace(zoneId))
            {
                queryModel.Items.Add(new ConditionItem { Field = "ZONE_ID", Method = QueryMethod.EqualTo, Value = zoneId });
            }
            if (lot != null)//加批次属性查询条件
            {
                var lotQuery = CommonMethod.BuildConditionItemListByLotAttribute(lot);
                queryModel.Items.AddRange(lotQuery);
            }
            // The conditions are combined through the dynamic QueryModel. An empty model leaves
            // only the order and allocated-quantity filter.
            var searchResult = queryable.Where(queryModel).OrderBy(o => o.PK_LOGICAL_LOC).ThenBy(t => t.LOC).ToList();
            if (searchResult == null || !searchResult.Any())
            {
                return null;
            }
            // This one-to-one list is what callers get when no group fields are given. With group
            // fields it is replaced by the grouped list below.
            var list = searchResult.Select(p =>
            {
                var v = new PickDetailGroupDTO();
                v.Extend(p, null);
                return v;
            }).ToList();
            if (groupFileds != null && groupFileds.Any())//追加分组
            {
                // Example: with fields ["SKU_ID","LOC"], two rows keyed "A1|B-01" with allocated 3
                // and 5 become one row with ALLOCATED_QTY 8. Its other fields come from the first
                // row, and PICK_IDS holds both distinct pick ids.
                list = searchResult.Select(p => new { Key = GetGroupKeyCN(p, groupFileds), Obj = p }).GroupBy(n => n.Key).Select(n =>
                {
                    var p = n.First().Obj;
                    var pickIdList = n.Select(m => m.Obj.PICK_ID).Distinct().ToList();
                    var allocateQty = n.Sum(m => m.Obj.ALLOCATED_QTY);//累计已分配数量
                    var pickedQty = n.Sum(m => m.Obj.PICKED_QTY);//累计拣货数量
                    var shippedQty = n.Sum(m => m.Obj.SHIPPED_QTY);//累计发货数量
                    var reviewedQty = n.Sum(m => m.Obj.REVIEWED_QTY);//累计复核数量
                    var i = new PickDetailGroupDTO();
                 
                 
                    i.Extend(p, null);
                    i.PICK_IDS = pickIdList;
                    i.ALLOCATED_QTY = allocateQty;
                    i.PICKED_QTY = pickedQty;
                    i.SHIPPED_QTY = shippedQty;
                    i.REVIEWED_QTY = reviewedQty;
                    return i;
                }).OrderBy(o => o.PK_LOGICAL_LOC).ThenBy(t => t.LOC).ToList();
            }
            if (!string.IsNullOrWhiteSpace(nextVal))//查询正向,反向货位
            {
                list = ProcessNextLoc(list, nextVal, loc);
            }
            return list;
        }
      
        /// <summary>
        /// The grouping key of a row: the values of the given fields, in order, joined by "|" (a missing field or null value
        /// counts as empty).
        /// </summary>
        private static string GetGroupKeyCN(object row, List<string> fields)
        {
            // Example: fields ["SKU_ID","LOC"] on a row with SKU_ID "A1" and LOC null give "A1|".
            return string.Join("|", fields.Select(f => row.GetType().GetProperty(f)?.GetValue(row)?.ToString() ?? string.Empty));
        }

        /// <summary>
        /// Used by SearchShippingDetails and builds the same key as GetGroupKeyCN.
        /// </summary>
        private static string GetShippingGroupKeyCN(object row, List<string> fields) => GetGroupKeyCN(row, fields);

        /// <summary>
        /// Keeps only the rows at the location that ILocationService.CalcNextLoc picks from the
        /// distinct locations in the list, starting at loc in the given direction. An empty or null
        /// list is returned unchanged.
        /// </summary>
        private List<PickDetailGroupDTO> ProcessNextLoc(List<PickDetailGroupDTO> detailList, string nextVal, string loc)
        {
            if (detailList == null || !detailList.Any())
            {
                return detailList;
            }
            var locList = detailList.Select(n => n.LOC).Distinct().ToList();
            var locationService = _unity.Resolve<ILocationService>();
            // nextVal must be a LocDirection name or number, otherwise Enum.Parse throws.
            var direction = (LocDirection)Enum.Parse(typeof(LocDirection), nextVal);
            var nextLoc = locationService.CalcNextLoc(locList, loc, direction);
            return detailList.Where(n => n.LOC == nextLoc).ToList();
        }
        #endregion
        #region 汇单拣货
        /// <summary>
        /// The quantity to pick is spread over the pick details named in pickIds. These must belong
        /// to the order and still have a positive allocated quantity.
        /// </summary>
        public void Pick(string orderId, string skuId, List<string> pickIds, decimal pickQty, string toCaseId)
        {
            var pickDetails = _repo.GetByQuery<shipping_pick_detail>(p => p.SHIPPING_ORDER_ID == orderId && pickIds.Contains(p.PICK_ID) && p.ALLOCATED_QTY > 0, true);
            pickDetails.CheckExists(Tips.OPERATION_DATA_NONENTITY);
            // The requested quantity is checked against the total allocated over the selected
            // details, for example pick ids allocated 4 and 6 give 10.
            CheckPickQty(pickQty, pickDetails.Sum(p => p.ALLOCATED_QTY.Value));
            var process = _unity.Resolve<DefaultPickGenerateDataProcess>();
            var scrollExpression = new QueryModel();
            // Limits the generating process to the same pick ids, so ManualPick works only on the
            // rows that were checked above.
            scrollExpression.Items.Add(new ConditionItem() { Field = "PICK_ID", Method = QueryMethod.IncludedIn, Value = pickIds.ToArray() });
            process.Init(orderId, skuId, pickQty, scrollExpression);
            var pickAppSerivce = _unity.Resolve<PickAppService>();
            // The process must be initialised and set on the service before ManualPick, which
            // picks up this generating process.
            pickAppSerivce.SetGenerateProcess((IGenerateShippingPickDetailProcess)process);
            var options = new ShippingOrderOptions() { IsNotReloadDetail = true, ProhibitUpdateOrder = true, IsExecuteDetailTimestamp = true, IsAutoCalcHasStockup = true, IsSplitPickDetail = true };
            // A blank toCaseId is passed as null, so no target case is set in the inventory key.
            options.ToInvKey = new InvKeyDTO(null, null, null, string.IsNullOrWhiteSpace(toCaseId) ? null : toCaseId);
            pickAppSerivce.ManualPick(orderId, skuId, options, null, null, null);
        }


        #endregion

        #region 根据工单，货品查询巡补货拣货数据 简体
        /// <summary>
        /// Returns rows of the order that already have a picked quantity. The SKU filter applies
        /// only when no nextVal is given.
        /// </summary>
        public List<PickDetailGroupDTO> SearchShippingDetails(string orderId, string skuId, string nextVal)
        {
            var queryable = _repo.GetQueryableByQuery<v_shipping_pick_list>(p => p.SHIPPING_ORDER_ID == orderId && p.PICKED_QTY > 0, true);
            var queryModel = new QueryModel();

            if (!string.IsNullOrWhiteSpace(skuId) && string.IsNullOrWhiteSpace(nextVal))
            {
                queryModel.Items.Add(new ConditionItem() { Field = "SKU_ID", Method = QueryMethod.EqualTo, Value = skuId });
            }

            var detailList = queryable.Where(queryModel).ToList();
            if (detailList == null || !detailList.Any())
            {
                return null;
            }
            // Order lines and their UDF records are loaded once for all distinct line ids, not
            // once per row.
            var lineIdList = detailList.Select(p => p.ORDER_LINE_ID).Distinct().ToList();
            var details = _repo.GetByQuery<shipping_order_detail>(p => p.SHIPPING_ORDER_ID == orderId && lineIdList.Contains(p.LINE_ID), true);
            var detailUdfs = _repo.GetByQuery<shipping_detail_udf>(p => p.SHIPPING_ORDER_ID == orderId && lineIdList.Contains(p.LINE_ID), true);//shipping_order_detail就认为是只有一个货主的原则
            // The owner is taken from the first loaded order line, and that owner's SKU data is
            // cached for the line SKUs.
            var ownerId = details.First().OWNER_ID;
            var skuOwnerId = GetSkuOwnerId(ownerId);
            cacheOwnerInfo.AddSkus(skuOwnerId, details.Select(p => p.SKU_ID).Distinct().ToArray());
            detailList.ForEach(p =>
            {
                var detail = details.FirstOrDefault(d => d.LINE_ID == p.ORDER_LINE_ID);
                var detailUdf = detailUdfs.FirstOrDefault(d => d.LINE_ID == p.ORDER_LINE_ID);
                // Concatenating with "" turns a missing UDF record or null value into an empty
                // string.
                p.SetProperty("UDF1", "" + (detailUdf == null ? "" : detailUdf.UDF1));
                p.SetProperty("UDF2", "" + (detailUdf == null ? "" : detailUdf.UDF2));
                p.SetProperty("UDF3", "" + (detailUdf == null ? "" : detailUdf.UDF3));
                p.SetProperty("UDF4", "" + (detailUdf == null ? "" : detailUdf.UDF4));
                p.SetProperty("UDF5", "" + (detailUdf == null ? "" : detailUdf.UDF5));
                if (detail != null)
                {
                    p.SO_REMARK = detail.REMARK;
                }
            });
            // SO_REMARK was just copied from the order line, so the same SKU with different line
            // remarks stays in separate groups.
            var groupFileds = new List<string> { "SHIPPING_ORDER_ID", "OWNER_ID", "SKU_ID", "SO_REMARK" };
            // Unlike SearchPickDetails, quantities are not summed here: each group keeps only its
            // first row, and the groups are ordered by SKU_ID.
            var list = detailList.Select(p => new { Key = GetShippingGroupKeyCN(p, groupFileds), Obj = p }).GroupBy(n => n.Key).Select(n =>
            {
                var p = n.First().Obj;
                var v = new PickDetailGroupDTO();
                v.Extend(p, null);
                return v;
            }).OrderBy(o => o.SKU_ID).ToList();
            if (!string.IsNullOrWhiteSpace(nextVal))//查询正向,反向货位
            {
                list = ProcessNext(list, nextVal, skuId);
            }
            return list;
        }
      
      
        #endregion
    }
}
