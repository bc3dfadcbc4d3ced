/*
 * Builds move-detail and transfer-candidate rows for warehouse inventory screens. Move details
 * combine a JSON selection, which supplies Guid, quantity, target location and move id, with full
 * inventory rows held in session. They are grouped by inventory key and target location, then
 * given pack and unit-of-measure data from the SKU and pack tables. The transfer query pages
 * available inventory for a transfer order and hides rows that exactly match a line already on it.
 * It then drops inactive SKUs and fills vendor names and cached shelf-life rules. A helper escapes
 * the values placed into those raw filter strings.
 */
using Dapper;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.Framework;
using Quantum.Framework.WebApp.Context;
using SCM.Contract.WebApi;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.QueryForSplit;
using SCM.WMS7.DTO.Split;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Slot7Class;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Quantum.FrameWorkCore.Cache;
using SCM.WMS7.Service.Common.ReceiptCustomer;
using SCM.WMS7.Service.Common.ReceiptCustomer.TeldeLio;
using SCM.WMS7.Service.Common.ReceiptCustomer.MilaRo;
using SCM.Contract.RoleManage.DTO;
using SCM.WMS7.Service.Common.ReceiptCustomer.Aldevik.RenneRa;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.DTOModel;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        #region ☆++++++++++++++++++++++++++基于工作布局变更移库单明細在工作布局中，增加精确度的计算。20201216+++++++++++++++++☆★
        public List<InvMoveDetailEditDTO
        > GetInvMoveDetailSaveDataCoustomerTelrovex(string savejson)
        {

             var d = CacheManager.GetCache();

            List<InvQueryDTO
            > moveDatals = JsonConvert.DeserializeObject<List<InvQueryDTO
            >>(savejson);

            var Guids = moveDatals.Select(q=>q.Guid).ToList();

            // The selection carries only Guid, MOVE_QTY, TO_LOC and MOVE_ID. The full inventory
            // fields come from rows stored in session under this key, so the query that stored
            // them must have run earlier in the same session.
            List<InvQueryDTO
            > dts = JsonConvert.DeserializeObject<List<InvQueryDTO
            >>(SessionEx.NewInstanceEachCall.GetSession<string>("VInvSkuLocLpnCaseQueryDTO").ToString());


            // Empty LOT, LOC, LPN_ID and CASE_ID are turned into "N/A" so that rows with null and
            // with empty values share one group.
            var o2 = dts.Where(q => Guids.Contains(q.Guid)).GroupBy(q => new { q.SKU_ID, LOT = string.IsNullOrEmpty(q.LOT) ? "N/A" : q.LOT, LOC = string.IsNullOrEmpty(q.LOC) ? "N/A" : q.LOC, LPN_ID = string.IsNullOrEmpty(q.LPN_ID) ? "N/A" : q.LPN_ID, CASE_ID = string.IsNullOrEmpty(q.CASE_ID) ? "N/A" : q.CASE_ID, VENDOR_ID = q.VENDOR_ID, OWNER_ID = q.OWNER_ID, SKU_OWNER_ID = q.SKU_OWNER_ID, PACK_ID = q.PACK_ID, KEY_LOT = q.KEY_LOT });

            List<InvQueryDTO
            > invLQdto = new List<InvQueryDTO
            >();


            // Owners and SKUs come from all session rows and are matched separately. The query can
            // therefore return extra owner/SKU pairs; the exact pair is chosen later.
            var ownerids = dts.Select(q => q.OWNER_ID).Distinct().ToList();

            var skuids = dts.Select(q => q.SKU_ID).Distinct().ToList();

            var dbContext=UnityTool.GetUnityContainer().Resolve<CrudRepositoryBase
            >();

            var getskudt=  dbContext.GetByQuery<sku>(q => ownerids.Contains(q.OWNER_ID)&&skuids.Contains(q.SKU_ID));


            var packIds=getskudt.Select(q => q.PACK_ID).ToList();

            // Pack ids from the SKU master and from the session rows are merged and deduplicated
            // so one query covers both sources.
            packIds.AddRange(dts.Select(q => q.PACK_ID));

            packIds = packIds.RemoveNull().Distinct().ToList();
            // Only level "1" pack details are loaded; their UOM becomes the unit of each detail.
            var getpackdetail= dbContext.GetByQuery<pack_detail>(q => packIds.Contains(q.PACK_ID) && q.PACK_LEVEL == "1");



            #region
            foreach (var item in o2)
            {
                var guIds = item.Select(q => q.Guid).ToList();

                // Within one inventory group the selected rows are split by target location. For
                // example, moves of 3 and 2 to location A and 4 to B give two details: A with 5
                // and B with 4.
                var toLocGroups = moveDatals.Where(q => guIds.Contains(q.Guid)).GroupBy(q => q.TO_LOC).ToList();

                foreach (var item2 in toLocGroups)
                {

                    InvQueryDTO invQuery = new InvQueryDTO();

                    invQuery.Extend(item.Key);

                    invQuery.MOVE_QTY = item2.Sum(q => q.MOVE_QTY);

                    invQuery.TO_LOC = item2.Key;

                    // LPN and case are reset to "N/A" on both sides. Groups that differ only by
                    // LPN or case still yield separate details to the same target.
                    invQuery.TO_LPN_ID = "N/A";

                    invQuery.LPN_ID = "N/A";

                    invQuery.TO_CASE_ID = "N/A";

                    invQuery.CASE_ID = "N/A";

                    // The move id is taken from the first selected row of the target group.
                    invQuery.MOVE_ID = item2.FirstOrDefault().MOVE_ID;

                    // The SKU owner is preferred over the inventory owner when looking up the
                    // SKU's pack.
                    var ownerid = !string.IsNullOrEmpty(item.Key.SKU_OWNER_ID)? item.Key.SKU_OWNER_ID : item.Key.OWNER_ID;

                    var skuPackId = getskudt.FirstOrDefault(q => q.OWNER_ID == ownerid && q.SKU_ID == item.Key.SKU_ID)?.PACK_ID;

                    // The pack from the group key wins; the SKU master pack is used only when it
                    // is empty.
                    invQuery.PACK_ID = string.IsNullOrEmpty(invQuery.PACK_ID) ? skuPackId : invQuery.PACK_ID;

                    invLQdto.Add(invQuery);

                }

            }


            var idata= AutoMapperTool.Map<List<InvQueryDTO
            >, List<InvMoveDetailEditDTO>>(JsonConvert.DeserializeObject<List<InvQueryDTO
            >>(JsonConvert.JsonSerializer(invLQdto)));


            foreach (var item in idata)
            {

                // With no level "1" pack detail for the pack, both UOM fields stay null.
                var packDetail = getpackdetail.FirstOrDefault(q => q.PACK_ID == item.PACK_ID);

                item.UOM_ID = packDetail?.UOM_ID;

                item.EA_UOM_ID = item.UOM_ID;

            }
            return idata;


            #endregion
        }
        #endregion

        #region  ☆++++++++++++++++++++++++抽取重复代码++++++++++++++++++20201222+++++++++++++++++++++++☆★

        private void SendMessage(IWmsWorkContext unity)
        {
            // Sends the work context's "Option" parameter (GetPara) to WMS on a background task, so the caller does not
            // wait for it.
            new TaskContextWithWh(unity).RunAsync((work) =>
            {
                // The message service is resolved from the background task's context, not from the
                // caller's.
                var sendMessageService = work.Resolve<IMessageService>();
                sendMessageService.SendMessageToWms(JsonConvert.JsonSerializer(work.GetPara("Option")));
            });
        }
        #endregion

        /// <summary>
        /// 高级功能 出货设置
        /// 
        /// </summary>
        public bool EnableNewUnitWork { get; set; }

        /// <summary>
        /// 计划仓储天数管控
        /// </summary>
        public string ExcessStockupStatus { get; set; }

        /// <summary>
        /// 动态库位使用规则,0为不启用25.1.0
        /// </summary>
        public string DynamicLocUsage { get; internal set; }

        /// <summary>
        /// 调拨单明细
        /// </summary>
        /// <param name="serachpara"></param>
        /// <returns></returns>
        public List<InvTransferDataQueryDTO> GetInvTransferQuery(SearchParameters serachpara, string transferid)
        {
            var unity = UnityTool.GetUnityContainer();
            var vInvLotlotRep = unity.Resolve<CrudRepository<vinventory>>();
            var vinvstdRep = unity.Resolve<CrudRepository<vinventory_std>>();
            var skuRep = unity.Resolve<CrudRepository<sku>>();
            var vendorRep = unity.Resolve<CrudRepository<vendor>>();
            var inv2Rep = unity.Resolve<CrudRepository<inv_transfer_detail>>();
            var inv1Rep = unity.Resolve<CrudRepository<inv_transfer>>();
            var _cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            var vinventoryQueryService = unity.Resolve<IInventoryQueryService>();

            // The transfer header must exist; otherwise a localized message containing the id is
            // thrown.
            var invTansferInfo = inv1Rep.GetByID(transferid);
            if (invTansferInfo == null)
            {
                throw new Exception(WebUI.C.R("InvTransferOrderService_00001").FormatStr(transferid));
            }

            var invtransfer2lst = inv2Rep.GetByQuery(q => q.TRANSFER_ID == transferid, isNoTracking: true);

            StringBuilder sbInvTransferWhere = new StringBuilder();
            StringBuilder sbLocationInvTransferWhere = new StringBuilder();

            if (invtransfer2lst != null && invtransfer2lst.Any())
            {
                foreach (var item in invtransfer2lst)
                {
                    // Each detail line yields a clause that is false only for a row with the same
                    // SKU, lot, key lot and location and an available quantity equal to the
                    // transfer quantity. ANDing them hides rows already fully on the order. For
                    // example, a detail for SKU A, lot L1, location X, quantity 10 hides a
                    // matching row with 10 available but not one with 9. The second string uses
                    // single quotes and computes available quantity from the stored columns, for
                    // the count query.
                    sbInvTransferWhere.AppendFormat(" (SKU_ID != \"{0}\" OR LOT != \"{1}\" OR KEY_LOT != \"{2}\" OR AVAILABLE_QTY != {3} OR LOC !=\"{4}\" ) AND", EscapeSqlValue(item.SKU_ID), EscapeSqlValue(item.FROM_LOT), EscapeSqlValue(item.FROM_KEY_LOT), item.TRANSFER_QTY, EscapeSqlValue(item.FROM_LOC));
                    sbLocationInvTransferWhere.AppendFormat(" (INV_LOT_LOC_LPN_CASE.SKU_ID != '{0}' OR INV_LOT_LOC_LPN_CASE.LOT != '{1}' OR INV_LOT_LOC_LPN_CASE.KEY_LOT != '{2}' OR (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY) != {3} OR INV_LOT_LOC_LPN_CASE.LOC !='{4}' ) AND", EscapeSqlValue(item.SKU_ID), EscapeSqlValue(item.FROM_LOT), EscapeSqlValue(item.FROM_KEY_LOT), item.TRANSFER_QTY, EscapeSqlValue(item.FROM_LOC));
                }
                // Removes the trailing "AND" left by the loop. With no detail lines both strings
                // stay empty.
                sbInvTransferWhere.Remove(sbInvTransferWhere.ToString().LastIndexOf("AND"), 3);
                sbLocationInvTransferWhere.Remove(sbLocationInvTransferWhere.ToString().LastIndexOf("AND"), 3);
            }

            // Adds INV_QTY > 0 so rows without stock never appear.
            if (serachpara != null && serachpara.QueryModel != null && serachpara.QueryModel.Items != null)
            {
                //无库存数量大于0的数据无法调拨，不须在界面上显示
                serachpara.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "INV_QTY",
                    Method = QueryMethod.GreaterThan,
                    Value = 0
                });
            }

            // In count mode only the total is set and an empty list is returned; the page rows
            // come from a separate call.
            if (serachpara.PageInfo.IsGetTotalCount && vinventoryQueryService.IsCanGetCount(serachpara))
            {
                vinventoryQueryService.SetVInvLotLocLpnCaseCount(serachpara, sbLocationInvTransferWhere.ToString());
                return new List<InvTransferDataQueryDTO>();
            }

            var vinvqList = vinvstdRep.GetByPage(serachpara, sbInvTransferWhere.ToString(), false).ToList();

            List<string> skus = new List<string>();
            skus.AddRange(vinvqList.Select(p => p.SKU_ID).Distinct().ToList());
            // SKU rules are loaded into the cache for the order's owner before the per-row
            // GetSkuRule lookups below.
            _cacheOwnerInfo.AddSkuRules(invTansferInfo.OWNER_ID, skus.ToArray());

            // SKUs of the order's owner whose IS_ACTIVE is "N" are looked up so their rows can be
            // removed.
            var dised = skuRep.GetByQuery(p => invTansferInfo.OWNER_ID == p.OWNER_ID && skus.Contains(p.SKU_ID) && p.IS_ACTIVE == "N");

            if (dised.Count > 0)
            {
                foreach (var item in dised)
                {
                    // These rows are removed after paging, from the page already read.
                    vinvqList.RemoveAll(vinvqList.Where(p => item.SKU_ID == p.SKU_ID).ToList());
                }
            }

            var invQuerys = WmsAutoMapper.Mapper.Map<List<vinventory_std>, List<InvTransferDataQueryDTO>>(vinvqList);
            var vendorIds = invQuerys.Select(a => a.VENDOR_ID).ToList();
            // Vendor names for the whole page come from a single query.
            var vendors = vendorRep.GetByQuery(a => vendorIds.Contains(a.VENDOR_ID));
            invQuerys.ForEach(item =>
            {
                item.VENDOR_NAME = vendors.FirstOrDefault(a => a.VENDOR_ID == item.VENDOR_ID)?.VENDOR_NAME;
                // Shelf-life fields stay null when the cache has no rule for the owner and SKU.
                item.SHELF_LIFE_TYPE_SC = _cacheOwnerInfo.GetSkuRule(invTansferInfo.OWNER_ID, item.SKU_ID)?.SHELF_LIFE_TYPE_SC;
                item.SHELF_LIFE_DAYS = _cacheOwnerInfo.GetSkuRule(invTansferInfo.OWNER_ID, item.SKU_ID)?.SHELF_LIFE_DAYS;
                item.IS_SHELF_LIFE = _cacheOwnerInfo.GetSkuRule(invTansferInfo.OWNER_ID, item.SKU_ID)?.IS_SHELF_LIFE;
            });
            return invQuerys;
        }

        private static string EscapeSqlValue(string value)
        {
            // Doubles backslashes, single quotes and double quotes; null stays null. For example,
            // a'b becomes a''b.
            return value?.Replace("\\", "\\\\").Replace("'", "''").Replace("\"", "\"\"");
        }
    }
}
