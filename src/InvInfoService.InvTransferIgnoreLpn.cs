/*
 * Lists inventory that could be moved by an inventory transfer, with the lot, key lot, LPN and
 * case detail merged away. It loads the transfer order and its detail lines, and turns each detail
 * line into a SQL condition that leaves out the stock row matching it exactly. It then either only
 * records a total count or reads a page of the inventory view. From that page it drops rows of
 * SKUs that are inactive for the order's owner and merges the rest by SKU, location and lot
 * attributes, summing their quantities. Last, it fills in vendor names.
 */
using SCM.Contract.WebApi;
using SCM.Contract.Message.Internal;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.Contract.Log;
using SCM.Contract.Message;
using SCM.Contract.Message.External;
using SCM.Contract.WMS7.Export;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.DTO.Command.Export;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Verification;
using Quantum.Applications.External.SCMWMSService_5030;
using Quantum.Common;
using Quantum.Framework;
using Quantum.Framework.Core.StandardLib;
using Quantum.Framework.Utility.StringHelper;
using Quantum.FrameWorkCore.TransErr;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using Quantum.App.SCM.SCM.Framework.ConvertValue;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 库存转换忽略LPN查询
        /// </summary>
        /// <param name="serachpara"></param>
        /// <param name="transferid"></param>
        /// <returns></returns>
        public List<InvTransferDataIgnoreLpnQueryDTO> GetInvTransferIgnoreLpnQuery(SearchParameters serachpara, string transferid)
        {
            IWmsWorkContext context = UnityTool.GetUnityContainer();
            CrudRepository<vinventory_std> vinvRepository = context.Resolve<CrudRepository<vinventory_std>>();
            CrudRepository<sku> skuRepository = context.Resolve<CrudRepository<sku>>();
            CrudRepository<vendor> vendorRepository = context.Resolve<CrudRepository<vendor>>();
            var invTransferRepository = context.Resolve<CrudRepository<inv_transfer_detail>>();
            var invTransferOrderRepository = context.Resolve<CrudRepository<inv_transfer>>();
            var invInvLotLocService = context.Resolve<IInventoryQueryService>();
            // The order is needed both to fail early on an unknown ID and for its OWNER_ID, which
            // the inactive-SKU filter uses further down.
            var invTransferOrderInfo = invTransferOrderRepository.GetByID(transferid);
            if (invTransferOrderInfo == null)
            {
                throw new Exception(C.R("InvTransferOrderService_00001").FormatStr(transferid));
            }
            // Each detail line already on the transfer becomes one exclusion clause below, so
            // stock already taken into the transfer is not offered again.
            var invTransferInfo = invTransferRepository.GetByQuery(q => q.TRANSFER_ID == transferid, true);
            // Stays empty when the transfer has no detail lines, so the page query then gets no
            // extra condition.
            string sqlWhere = "";
            StringBuilder sqlWhere1 = new StringBuilder();
            StringBuilder sqlWhere2 = new StringBuilder();

            // Doubles backslashes, single quotes and double quotes, so a value fits inside both
            // the double-quoted literals of the first fragment and the single-quoted ones of the
            // second. A null value stays null and formats as an empty string.
            string EscapeSql(string value) => value?.Replace("\\", "\\\\").Replace("'", "''").Replace("\"", "\"\"");

            if (invTransferInfo != null && invTransferInfo.Any())
            {
                foreach (var item in invTransferInfo)
                {
                    // The clause is false only when all five fields match, so only an exact match
                    // is excluded. For example, a detail with SKU A, lot L1, key lot K1, quantity
                    // 10 at location X removes a view row with those values and AVAILABLE_QTY 10,
                    // but keeps the same row with AVAILABLE_QTY 12.
                    sqlWhere1.AppendFormat(@" (SKU_ID != ""{0}"" OR LOT != ""{1}"" OR KEY_LOT != ""{2}"" OR AVAILABLE_QTY != {3} OR LOC !=""{4}"" ) AND"
                            , EscapeSql(item.SKU_ID)
                            , EscapeSql(item.FROM_LOT)
                            , EscapeSql(item.FROM_KEY_LOT)
                            , item.TRANSFER_QTY
                            , EscapeSql(item.FROM_LOC));
                    // Same test against the lot/location/LPN/case table, where the available
                    // quantity is computed in place as INV_QTY minus the allocated, picked,
                    // putaway, takeup and hold quantities.
                    sqlWhere2.AppendFormat(@" (INV_LOT_LOC_LPN_CASE.SKU_ID != '{0}' OR INV_LOT_LOC_LPN_CASE.LOT != '{1}' OR INV_LOT_LOC_LPN_CASE.KEY_LOT != '{2}' OR (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY) != {3} OR INV_LOT_LOC_LPN_CASE.LOC !='{4}' ) AND"
                            , EscapeSql(item.SKU_ID)
                            , EscapeSql(item.FROM_LOT)
                            , EscapeSql(item.FROM_KEY_LOT)
                            , item.TRANSFER_QTY
                            , EscapeSql(item.FROM_LOC));
                }
                // Each clause ends with "AND", so the last one is cut off. This runs only after at
                // least one clause was appended.
                sqlWhere = sqlWhere1.ToString().Remove(sqlWhere1.ToString().LastIndexOf("AND"),3);
                string sqlWhereT = sqlWhere2.ToString().Remove(sqlWhere2.ToString().LastIndexOf("AND"),3);
                // Replaces the builder's text with the trimmed text, because the count call below
                // reads sqlWhere2 as a string.
                sqlWhere2.Remove(0, sqlWhere2.Length);
                sqlWhere2.Append(sqlWhereT);
            }

            //设置必须大于0，临时解决
            if (serachpara != null && serachpara.QueryModel != null && serachpara.QueryModel.Items != null)
            {
                // Appended to the caller's own condition list, so the INV_QTY > 0 filter stays on
                // the passed object after this method returns.
                serachpara.QueryModel.Items.Add(new ConditionItem() { Field = "INV_QTY", Method = QueryMethod.GreaterThan, Value = 0 });
            }
            //如果只获取总数判断存在直接返回空集合
            if (serachpara.PageInfo.IsGetTotalCount && invInvLotLocService.IsCanGetCount(serachpara))
            {
                // The count runs against the lot/location/LPN/case table, so it takes the second
                // fragment rather than the view's fragment.
                invInvLotLocService.SetVInvLotLocLpnCaseCount(serachpara, sqlWhere2.ToString());//实际统计
                return new List<InvTransferDataIgnoreLpnQueryDTO>();
            }
            // Reads one page of the inventory view with the transfer's exclusion clauses added.
            var detailList = vinvRepository.GetByPage(serachpara, sqlWhere, false).ToList();
            var listSkuAll = new List<string>();
            listSkuAll.AddRange(detailList.Select(p => p.SKU_ID).Distinct().ToList());
            // Only SKUs that appear on this page and belong to the transfer order's owner are
            // checked for IS_ACTIVE "N".
            var listSkuNotActive = skuRepository.GetByQuery(p => invTransferOrderInfo.OWNER_ID == p.OWNER_ID && listSkuAll.Contains(p.SKU_ID) && p.IS_ACTIVE == "N", true);
            if (listSkuNotActive.Count > 0)
            {
                foreach (var item in listSkuNotActive)
                {
                    // Removes every row of the inactive SKU, whatever its location or lot.
                    detailList.RemoveAll(detailList.Where(p => item.SKU_ID == p.SKU_ID).ToList());
                }
            }

            var voResult = WmsAutoMapper.Mapper.Map<List<vinventory_std>, List<InvTransferDataIgnoreLpnQueryDTO>>(detailList);
            // The key leaves out LPN, case, lot and key lot, so rows that differ only in those
            // collapse into one.
            var groups = from n in voResult
                         group n by new
                         {
                             n.SKU_ID,
                             n.LOC,
                             n.LOT_ATTR01,
                             n.LOT_ATTR02,
                             n.LOT_ATTR03,
                             n.LOT_ATTR04,
                             n.LOT_ATTR05,
                             n.LOT_ATTR06,
                             n.LOT_ATTR07,
                             n.LOT_ATTR08,
                             n.LOT_ATTR09,
                             n.LOT_ATTR10,
                             n.LOT_ATTR11,
                             n.LOT_ATTR12,
                             n.LOT_ATTR13,
                             n.LOT_ATTR14,
                             n.LOT_ATTR15,
                             n.LOT_ATTR16,
                             n.LOT_ATTR17,
                             n.LOT_ATTR18,
                             n.LOT_ATTR19,
                             n.LOT_ATTR20,
                             n.LOT_ATTR21,
                             n.LOT_ATTR22,
                             n.LOT_ATTR23,
                             n.LOT_ATTR24,
                             n.LOT_ATTR25,
                             n.LOT_ATTR26,
                             n.LOT_ATTR27,
                             n.LOT_ATTR28,
                             n.LOT_ATTR29,
                             n.LOT_ATTR30,
                             n.FACTORY_CODE,
                             n.STORAGE_LOCATION,
                             n.PRODUCE_DATE,
                             n.EXPIRE_DATE,
                             n.VENDOR_ID,
                             n.EXTERNAL_LOT,
                             n.SKU_PROPERTY
                         };
            List<InvTransferDataIgnoreLpnQueryDTO> newList = new List<InvTransferDataIgnoreLpnQueryDTO>();
            // The first row of each group is reused and gets the group's sums. For example, two
            // rows with the same key and INV_QTY 5 and 3 become one row with INV_QTY 8, and the
            // other quantity columns are summed the same way.
            foreach (var item in groups.ToDictionary(n => n.Key, n => n.ToList()))
            {
                var q = item.Value.FirstOrDefault();
                q.INV_QTY = item.Value.Sum(x => x.INV_QTY);
                q.CASE_PACK_QTY = item.Value.Sum(x => x.CASE_PACK_QTY);
                q.AVAILABLE_QTY = item.Value.Sum(x => x.AVAILABLE_QTY);
                q.USABLE_CASE_QTY = item.Value.Sum(x => x.USABLE_CASE_QTY);
                q.USABLE_QTY = item.Value.Sum(x => x.USABLE_QTY);
                newList.Add(q);
            }
            // All vendor names are fetched in a single query instead of one lookup per row. A row
            // whose vendor is not found gets a null name.
            var vendorIds = newList.Select(a => a.VENDOR_ID).ToList();
            var vendors = vendorRepository.GetByQuery(a => vendorIds.Contains(a.VENDOR_ID), true);
            newList.ForEach(item =>
            {
                item.VENDOR_NAME = vendors.FirstOrDefault(a => a.VENDOR_ID == item.VENDOR_ID)?.VENDOR_NAME;
                // A merged row may stand for several LPNs, cases, lots and key lots, so these
                // fields are blanked rather than left showing the first row's values.
                item.LPN_ID = "";
                item.CASE_ID = "";
                item.LOT = "";
                item.KEY_LOT = "";
            });
            return newList;
        }
    }
}
