/*
 * Reads receiving, inventory count and lot inventory data through repositories and maps the
 * entities to DTOs for this partial service. GetPalletizedDetailGeneral pages receipt LPN rows
 * after adding owner, pallet and location authority conditions. It then bulk loads the matching
 * locations, area details, LPNs and receipt details, joins them to each row in memory, and sorts
 * by logical location afterwards. The inventory count queries narrow the caller's SearchParameters
 * with INVCOUNT_ID conditions before paging, so the passed parameters are changed.
 * GeneralProcessData spreads a requested quantity over shipping detail lines and matching lot
 * inventory, lowering AVAILABLE_QTY on the inventory objects it receives.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Dapper;
using Newtonsoft.Json;
using Quantum.FrameWork.Core.Utility;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using SCM.Contracts.Model.Log;
using SCM.Contracts.Model.Log.LogDetail;
using SCM.DbContractCore.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.DBContext;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.ApiParam;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTOBase;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Const;
using SCM.WMS7.Service.Helper;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Quantum.FrameWork.Core.StandardLib;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region  获取已收货的未分配库位的收货记录按明细查询

        /// <summary>
        /// 获取已收货的未分配库位的收货记录按明细查询
        /// </summary>
        /// <param name="ischeckarea">true 验证货盘权限</param>
        public List<ReceiptDetailLpnQueryDTO> GetPalletizedDetailGeneral(SearchParameters queryparameters, WHConfigQueryDTO wh, bool ischeckarea, List<string> areaidList)
        {
            // Holds the logical location sort fields taken out of the paged sort. PK_LOGICAL_LOC
            // and PT_LOGICAL_LOC are filled from the location table, not from receipt_detail_lpn,
            // so they can only be sorted in memory after the join.
            string locOrderFields = string.Empty;
            List<ReceiptDetailLpnQueryDTO> listReceiptDetailLpnDTO = new List<ReceiptDetailLpnQueryDTO>();

            // wh is passed by ref, so this call can replace the caller's warehouse object while
            // resolving the context.
            IWmsWorkContext unitywm = UnityTool.GetUnityContainer(ref wh);
            var _receiptdetaillpnobj = unitywm.Resolve<CrudRepository<receipt_detail_lpn>>();
            var _lpnobj = unitywm.Resolve<CrudRepository<SCM.WMS7.Model.Models.lpn>>();
            var _locationobj = unitywm.Resolve<CrudRepository<SCM.WMS7.Model.Models.location>>();
            var _areadetailobj = unitywm.Resolve<CrudRepository<SCM.WMS7.Model.Models.area_detail>>();
            var _receiptdetailobj = unitywm.Resolve<CrudRepositoryBase>();

            if (queryparameters.PageInfo.SortField != null)
            {
                if (queryparameters.PageInfo.SortField.Contains("PK_LOGICAL_LOC") || queryparameters.PageInfo.SortField.Contains("PT_LOGICAL_LOC"))
                {
                    // For example, "SKU_ID asc,PK_LOGICAL_LOC desc" leaves SortField as "SKU_ID
                    // asc" and locOrderFields as "PK_LOGICAL_LOC desc". Matching is by substring,
                    // so any field containing either name is moved.
                    string[] sortfields = queryparameters.PageInfo.SortField.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    queryparameters.PageInfo.SortField = string.Join(",", sortfields.Where(w => !w.Contains("PK_LOGICAL_LOC") && !w.Contains("PT_LOGICAL_LOC")).ToArray());
                    locOrderFields = string.Join(",", sortfields.Where(w => w.Contains("PK_LOGICAL_LOC") || w.Contains("PT_LOGICAL_LOC")).ToArray());
                }
            }

            // Owner authority conditions are appended to the caller's query model, so the passed
            // SearchParameters keeps them after the call.
            queryparameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(unitywm, new string[] { "OWNER" }));

            if (ischeckarea)
            {
                //筛选出货盘ID权限
                CommonMethod.SearchAddAuthAreaOrLoc<receipt_detail_lpn>(queryparameters, wh, null, null);
            }

            // The location restriction applies only when a list is given and the area authority
            // switch is on. An empty list is still passed on to GetValidAuthorizationLocs.
            if (areaidList != null && CommonMethod.IsAreaAuthSwitchOn(unitywm))
            {
                //筛选出库位ID权限
                var locs = CommonMethod.GetValidAuthorizationLocs(UserContext.GetLoginUser(), UserContext.GetUserSessionID(), wh, false, unitywm, areaidList);

                queryparameters.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "LOC",
                    Method = QueryMethod.In,
                    Value = locs.ToArray()
                });
            }

            // Only the current page is loaded. Each lookup below is a single batched query keyed
            // by the distinct values on this page, which avoids one query per row.
            var receiptdetaillpns = _receiptdetaillpnobj.GetByPage(queryparameters).ToList();
            var locs1 = receiptdetaillpns.Select(s => s.LOC).Distinct().ToList();
            var locations = _locationobj.GetByQuery(q => locs1.Contains(q.LOC), true).ToList();
            var zooes = locations.Select(s => s.ZONE_ID).Distinct().ToList();
            // Area details are looked up by zone. If several share a zone, the join below takes
            // the first one.
            var areaDetaileds = _areadetailobj.GetByQuery(q => zooes.Contains(q.ZONE_ID), true).ToList();
            var lpnids = receiptdetaillpns.Select(s => s.LPN_ID).Distinct().ToList();
            var lpns = _lpnobj.GetByQuery(q => lpnids.Contains(q.LPN_ID), true).ToList();

            var receiptIds = receiptdetaillpns.Select(s => s.RECEIPT_ID).Distinct().ToList();
            var receiptLinedIds = receiptdetaillpns.Select(s => s.RECEIPT_LINE_ID).Distinct().ToList();
            // Receipt ids and line ids are filtered separately, so rows from other receipt and
            // line pairs can come back. The exact pair is matched per item in the loop.
            var receiptdetails = _receiptdetailobj.GetByQuery<receipt_detail>(q => receiptIds.Contains(q.RECEIPT_ID) && receiptLinedIds.Contains(q.LINE_ID)).ToList();

            foreach (var item in receiptdetaillpns)
            {
                //实体类转换成DTO类
                ReceiptDetailLpnQueryDTO receiptdetaillpndto = new ReceiptDetailLpnQueryDTO();
                WmsAutoMapper.Mapper.Map(item, receiptdetaillpndto);
                //获取库位信息
                if (!string.IsNullOrEmpty(receiptdetaillpndto.LOC))
                {
                    // The join runs only when LOC is set. Without a location match, ZONE_ID, the
                    // logical locations and AREA_ID stay as mapped.
                    var locmodel = locations.FirstOrDefault(f => f.LOC == receiptdetaillpndto.LOC);
                    if (locmodel != null)
                    {
                        receiptdetaillpndto.ZONE_ID = locmodel.ZONE_ID;
                        receiptdetaillpndto.PK_LOGICAL_LOC = locmodel.PK_LOGICAL_LOC;
                        receiptdetaillpndto.PT_LOGICAL_LOC = locmodel.PT_LOGICAL_LOC;
                        var areitem = areaDetaileds.FirstOrDefault(f => f.ZONE_ID == locmodel.ZONE_ID);
                        if (areitem != null)
                        {
                            receiptdetaillpndto.AREA_ID = areitem.AREA_ID;
                        }
                    }
                }

                // ToConvertValue's result replaces the DTO, so the LPN and PO fields below are set
                // on the returned object.
                receiptdetaillpndto = receiptdetaillpndto.ToConvertValue();
                //获取货盘信息
                if (!string.IsNullOrEmpty(receiptdetaillpndto.LPN_ID))
                {
                    var lpnitem = lpns.FirstOrDefault(f => f.LPN_ID == receiptdetaillpndto.LPN_ID);
                    if (lpnitem != null)
                    {
                        receiptdetaillpndto.LPN_DTO = WmsAutoMapper.Mapper.Map<SCM.WMS7.Model.Models.lpn, LpnEditDTO>(lpnitem);
                    }
                    else
                    {
                        // When LPN_ID is set but no lpn row exists, a placeholder with an empty
                        // LPN_ID is used so LPN_DTO is not null. When LPN_ID is empty, LPN_DTO is
                        // left as mapped.
                        receiptdetaillpndto.LPN_DTO = new LpnEditDTO() { LPN_ID = string.Empty };
                    }
                }
                //获取收货明细行采购单行ID与采购单号
                var _recitem = receiptdetails.FirstOrDefault(f => f.RECEIPT_ID == item.RECEIPT_ID && f.LINE_ID == item.RECEIPT_LINE_ID);
                if (_recitem != null)
                {
                    receiptdetaillpndto.PO_ID = _recitem.PO_ID;
                    receiptdetaillpndto.PO_LINE_ID = _recitem.PO_LINE_ID;
                }

                listReceiptDetailLpnDTO.Add(receiptdetaillpndto);

            }
            // 排序
            if (listReceiptDetailLpnDTO.Count > 0 && !string.IsNullOrEmpty(locOrderFields))
            {
                // String-based ordering by the extracted location fields. This sorts only within
                // the fetched page, not across the whole result.
                return listReceiptDetailLpnDTO.OrderBy(locOrderFields).ToList();
            }

            return listReceiptDetailLpnDTO;
        }

        #endregion

        public DTO.Api.InvCountRuleDTO GetInvCountRule(string ruleid)
        {
            var _inv_count_ruleobj = unity.CR<CrudRepository<inv_count_rule>>();
            var _inv_count_rule_detailobj = unity.CR<CrudRepository<inv_count_rule_detail>>();

            // Loads the rule by id and maps it to the API DTO. Its INVCOUNT_RULE_ID then keys the
            // detail query.
            var countruledto = _inv_count_ruleobj.GetByID(ruleid).Map<inv_count_rule, DTO.Api.InvCountRuleDTO>(true);

            // Rule details come back in ascending SEQ_NO order.
            var countruledetaillist = _inv_count_rule_detailobj.GetByQuery(s => s.INVCOUNT_RULE_ID == countruledto.INVCOUNT_RULE_ID, true).OrderBy(s => s.SEQ_NO).ToList();
            countruledto.InvCountRuleDetailQueryList = countruledetaillist.Map<inv_count_rule_detail, InvCountRuleDetailQueryDTO>(true).ToList();

            return countruledto;
        }

        public IList<InvCountEditDTO> GetInvCountList(SearchParameters queryParameters, QueryModel detailSearch = null, InvCountParamOptions options = null)
        {
            AddLoggerUserSearchParameter(queryParameters, unity, true);
            var _inv_countobj = unity.CR<CrudRepository<inv_count>>();
            //如果是按执行人分派的模式获取当前登录用户的盘点单
            if (options != null && options.IsFilterByAssign)
            {
                // The assignment filter and the include-unassigned filter each add their own
                // INVCOUNT_ID In condition to the same query model when both options are set. An
                // empty id result returns an empty list before any paging query runs.
                var invCountIds = GetInvCountIdsByAssign(queryParameters.QueryModel);
                if (StringHelper.IsEmpty(invCountIds))
                    return new List<InvCountEditDTO>();
                queryParameters.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "INVCOUNT_ID",
                    Method = QueryMethod.In,
                    Value = invCountIds
                });
            }

            //查询执行人为当前登录用户和未分派用户的盘点
            if (options != null && options.IsFilterByAssignIncludeNoAssign)
            {
                var invCountIds = GetInvCountIdsByAssignIncludeNoAssign(queryParameters.QueryModel);
                if (StringHelper.IsEmpty(invCountIds))
                    return new List<InvCountEditDTO>();
                queryParameters.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "INVCOUNT_ID",
                    Method = QueryMethod.In,
                    Value = invCountIds
                });
            }
            //如果为走走停盘点需要查询盘点明细
            if (detailSearch != null)
            {
                // A non-null detailSearch first collects the count ids whose details match, then
                // restricts the header query to them. No match returns an empty list.
                var invCountIds = GetInvCountIds(queryParameters.QueryModel, detailSearch);
                if (!invCountIds.Any())
                {
                    return new List<InvCountEditDTO>();
                }

                queryParameters.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "INVCOUNT_ID",
                    Method = QueryMethod.In,
                    Value = invCountIds
                });
            }

            // The identity-based SQL from FilterDataByUserIdentity is passed with the parameters
            // into the paged query.
            var sql = CommonMethod.FilterDataByUserIdentity<inv_count, inv_count>(queryParameters, MercyType.InvCount, "RF", false);
            var list = _inv_countobj.GetByPage(queryParameters, sql.ToString(), true);

            var invcountdtos = DTO.AutoMapper.Map<inv_count, InvCountEditDTO>(list.ToList(), true);

            // detailSearch is also passed along when the DTOs are filled, so detail-dependent data
            // uses the same filter as the header query.
            FillInvCountData(invcountdtos, detailSearch);

            return invcountdtos;
        }

        public IList<InvCountDetailQueryDTO> GetInvCountDetailList(SearchParameters queryParameters)
        {
            AddLoggerUserSearchParameter(queryParameters, unity, true);

            var _v_inv_count_detailobj = unity.CR<CrudRepository<v_inv_count_detail>>();

            //根据权限改造数据
            CommonMethod.SearchAddAuthAreaOrLoc<v_inv_count_detail>(queryParameters, CommonMethod.GetWh(unity));


            var list = _v_inv_count_detailobj.GetByPage(queryParameters);

            var invcountdtos = DTO.AutoMapper.Map<v_inv_count_detail, InvCountDetailQueryDTO>(list.ToList(), true);

            return invcountdtos;
        }

        public void AllowInvCountAfterREC()
        {
            // Sets an instance flag on this service. Nothing shown here clears it, so it holds for
            // later calls on the same instance.
            isAllowInvCountAfterREC = true;
        }

        /// <summary>
        /// Builds an exact filter for one count and one location, limited to the scanned SKUs. For
        /// example, scans of A, A, B give SKU_ID In ["A","B"].
        /// </summary>
        private QueryModel GenerateInvCountDetailFilter(string invCountId, string loc, List<InvCountScanPara> scanInfos)
        {
            return new QueryModel
            {
                Items = new List<ConditionItem>
                    {
                        new ConditionItem
                        {
                            Field = "INVCOUNT_ID",
                            Method = QueryMethod.Equal,
                            Value = invCountId
                        },
                        new ConditionItem
                        {
                            Field = "LOC",
                            Method = QueryMethod.Equal,
                            Value = loc
                        },
                        new ConditionItem
                        {
                            Field = "SKU_ID",
                            Method = QueryMethod.In,
                            Value = scanInfos.Select(s => s.skuid).Distinct().ToArray()
                        }
                    }
            };
        }

        public List<vinv_lot> GetVInvLotBySkuIds(List<string> skuIds, string ownerID)
        {
            // Matches any SKU in the list, but only for the exact owner.
            return _vinv_lotCrud.GetByQuery(x => skuIds.Contains(x.SKU_ID) && x.OWNER_ID == ownerID, true).ToList();
        }

        public List<vinv_lot> GetInvLots(SearchParameters searchParameters)
        {
            return _vinv_lotCrud.GetByPage(searchParameters).ToList();
        }

        /// <summary>
        /// Returns, for each shipping detail processed, the inventories used and the quantity taken
        /// from each. Allocation is greedy in list order, both for details and for inventories.
        /// </summary>
        private Dictionary<v_shipping_detail_list, Dictionary<VInventoryQueryDTO, decimal>> GeneralProcessData(List<VInventoryQueryDTO> inventories, List<v_shipping_detail_list> details, decimal qty)
        {
            var processedInventories = new Dictionary<v_shipping_detail_list, Dictionary<VInventoryQueryDTO, decimal>>();
            foreach (var detail in details)
            {
                //明细未拣货数量
                var detQty = CommonMethod.GetDecReduce(detail.ORDER_QTY, detail.ALLOCATED_QTY, detail.PICKED_QTY, detail.SHIPPED_QTY);
                // Lines with nothing left to pick are skipped and get no entry in the result.
                if (detQty == 0) continue;
                //明细对应批属性
                var detailLotAttr = WmsAutoMapper.Mapper.Map<v_shipping_detail_list, lot_attribute>(detail);

                //明细拣货批次库存集合 key：库存 value：本次拣货数量
                var useInvDict = new Dictionary<VInventoryQueryDTO, decimal>();

                // These lot_attribute properties are left out of attribute matching.
                var notLotAttr = new string[] {
                        "WH_ID", "LOT", "KEY_LOT", "RECEIPT_ID", "RECEIPT_LINE_ID", "RECEIPT_DATE",
                        "PACK_ID", "CREATED_DATE", "CREATED_BY", "UPDATED_DATE", "UPDATED_BY", "SKU_OWNER_ID"
                 };

                // Only the attributes the detail line actually sets are compared, so blank
                // attributes on the line do not restrict which inventory is chosen.
                var notNullAttrs =
                    detailLotAttr.GetProperties()
                    .Where(p => !notLotAttr.Contains(p.Name) && detailLotAttr.IsNotEmpty(p)).ToArray();
                //遍历批次库存，将有可用库存的匹配批属性的批次库存赋给变量
                foreach (var invent in inventories.Where(n => n.AVAILABLE_QTY > 0))
                {
                    var invLotAttr = WmsAutoMapper.Mapper.Map<VInventoryQueryDTO, lot_attribute>(invent);
                    if (detailLotAttr.Compare(invLotAttr, notNullAttrs, matchNull: true))
                    {
                        // Takes the smallest of the remaining request, the line's remaining
                        // quantity and the inventory's availability. With qty 10, detQty 6 and
                        // AVAILABLE_QTY 4, it takes 4, leaving detQty 2 and qty 6. A next
                        // inventory with 5 available gives 2, and the line is done.
                        var qUseInv = Math.Min(qty, Math.Min(detQty, invent.AVAILABLE_QTY));
                        useInvDict.Add(invent, qUseInv);
                        detQty -= qUseInv;
                        qty -= qUseInv;
                        //将可用库存减掉匹配库存的预拣数量
                        invent.AVAILABLE_QTY -= qUseInv;
                    }

                    if (detQty == 0) break;
                    if (qty == 0) break;
                }
                // The detail is recorded even when no inventory matched, with an empty dictionary.
                processedInventories.Add(detail, useInvDict);
                if (qty == 0) break;
            }

            if (qty > 0)
            {
                // Thrown when the requested quantity could not be fully placed. By this point
                // AVAILABLE_QTY has already been lowered on the inventories that were used.
                throw new BusinessException("未能拣货完成");
            }
            return processedInventories;
        }
    }
}
