/*
 * Builds warehouse query results and records one weighing acceptance step, as part of the partial
 * BaseInfoService. The equipment grouping method picks a raw SQL template by direction, adds
 * filter fragments, runs it through a resolved repository, and then groups the rows in memory by
 * area and status, with counts. Both feedback methods work in two stages: a paged query picks
 * order IDs not yet flagged as synced, and a second query returns the history detail lines for
 * just those IDs. The weighing acceptance method updates LPN and receipt LPN rows, may advance
 * equipment records and the receipt, and commits everything through one unit of work at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Customization;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Inbound;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.UserSession;
using System.Linq.Dynamic.Core;
using SCM.WMS7.Service.Tools.ExceptionTools.CustomExceptionEx;
using Quantum.Framework.Core.StandardLib.ModelRulesTool;
using SCM.WMS7.DTO.Api;
using System.Data;
using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;
using SCM.Contract.ConvertValue.WMS7;
using Microsoft.AspNetCore.Http;
using SCM.Contract.Common;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Returns equipment rows grouped by type, area and status, each group with its detail
        /// lines and count, plus a grand total across groups; an empty result yields an empty DTO.
        /// </summary>
        public VEquipmentGrpAreaAllQueryDTO GetVEquipmentGrpAreaList(string equipmenttype, string areaid, string status, WHConfigQueryDTO wh)
        {
            // The repository comes from the container that UnityTool returns for the given
            // warehouse config, which is passed by ref.
            var crud = UnityTool.GetUnityContainer(ref wh).Resolve<CrudRepository<DBVEquipmentGrpAreaQueryDTO>>();  
            var userid = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser().UserID;           
            // Collects optional filter fragments, each starting with " AND ", which are placed
            // into the template's {1} slot; when no filter applies it stays empty and only the
            // template's own conditions are used.
            string some = string.Empty;
                       
            if (!string.IsNullOrEmpty(areaid))
            {
                // Only the exact value "IN" selects the RED alias; any other value, including
                // null, filters on AD instead.
                if (equipmenttype == "IN")
                {
                    some += string.Format(" AND RED.AREA_ID = '{0}'", StringUtil.ReplaceSQLInject(areaid));
                }
                else
                {
                    some += string.Format(" AND AD.AREA_ID = '{0}'", StringUtil.ReplaceSQLInject(areaid));
                }
            }
            if (!string.IsNullOrEmpty(status))
            {
                // A comma list such as "10,,20,30" is cleaned, split with empty entries dropped,
                // and rejoined as 10','20','30, which the surrounding quotes below turn into IN
                // ('10','20','30').
                var statusarray = string.Join("','", StringUtil.ReplaceSQLInject(status).Split(',', StringSplitOptions.RemoveEmptyEntries).ToArray());
                if (equipmenttype == "IN")
                {
                    // Joining a one-element array returns statusarray unchanged, so the quoting
                    // comes entirely from the join above and the quotes in the format string.
                    some += string.Format(" AND RED.EQIPMENT_STATUS IN ('{0}')", string.Join("','",new [] {statusarray}));
                }
                else
                {
                    some += string.Format(" AND SED.EQIPMENT_STATUS IN ('{0}')", string.Join("','", new[] { statusarray }));
                }
            }
            
            var sqldata = new List<DBVEquipmentGrpAreaQueryDTO>();
            // The same "IN" test chooses between the two templates; the cleaned login user ID
            // fills {0} and the filter fragments fill {1}.
            if (equipmenttype=="IN")
            {
                sqldata = crud.SqlQuery(string.Format(DBCustomizationSql.equipmentGrpAreaSqlIn, StringUtil.ReplaceSQLInject(userid), some));
            }
            else
            {
                sqldata = crud.SqlQuery(string.Format(DBCustomizationSql.equipmentGrpAreaSqlOt, StringUtil.ReplaceSQLInject(userid), some));
            }
                       
            // A null or empty result goes to the else branch, so callers always get a non-null
            // DTO.
            if (sqldata != null && sqldata.Count > 0)
            {
                // Rows that share type, area, status and status description form one group, and
                // DETAIL_ALL_COUNT is the number of rows in it; for example, three rows with
                // status 20 in one area give a single group with count 3 and three details.
                var results = sqldata.GroupBy(a => new { a.EQIPMENT_TYPE, a.AREA_ID, a.EQIPMENT_STATUS, a.EQIPMENT_STATUS_DESC }).Select(g => new VEquipmentGrpAreaQueryDTO
                {
                    EQIPMENT_TYPE = g.Key.EQIPMENT_TYPE,
                    AREA_ID = g.Key.AREA_ID,
                    EQIPMENT_STATUS = g.Key.EQIPMENT_STATUS,
                    EQIPMENT_STATUS_DESC = g.Key.EQIPMENT_STATUS_DESC,
                    DETAIL_ALL_COUNT = g.Count(),
                    Details = g.Select(d => new VEquipmentGrpAreaDetailQueryDTO
                    {
                        LINE_ID = d.LINE_ID,
                        EQUIPMENT_NO = d.EQUIPMENT_NO,
                        LOT_ATTR07 = d.LOT_ATTR07
                    }).ToList()
                }).ToList();
                // The total is the sum of the group counts, which equals the number of rows the
                // query returned.
                return new VEquipmentGrpAreaAllQueryDTO
                {                   
                    Datas = results,
                    EQIPMENT_ALL_COUNT = results.Sum(s => s.DETAIL_ALL_COUNT)
                };
            }
            else
            {
                // Datas and the total are left at their defaults here, because no group was built.
                return new VEquipmentGrpAreaAllQueryDTO();
            }

        }

        /// <summary>
        /// Returns receipt history lines for one page of receipts of the given owner and status
        /// whose types are in the comma-separated orderType and that are not yet flagged as synced.
        /// </summary>
        public List<ReceiptDetailHistoryDto> GetReceiptDetailHistoryFeedBack(PageInfo page, string ownerID, string orderType, string orderStatus)
        {
            // The placeholders take status, type list, owner, offset and page size in that order,
            // matching the parameter array below.
            string receiptSql = @" 
                                    SELECT RECEIPT_ID FROM receipt
                                    WHERE receipt_status_sc={0} AND receipt_type_sc in({1}) AND owner_id={2} AND (IS_EDI_SYNC_FLG IS NULL OR IS_EDI_SYNC_FLG='N') 
                                    AND EXTERNAL_RECEIPT_ID IS NOT NULL and EXTERNAL_RECEIPT_ID!=''
                                    LIMIT {3},{4}";
            // The split keeps empty entries, so a trailing comma adds an empty type value to the
            // list.
            string[] typeList = orderType.Split(',');
            var crud = unity.Resolve<WMSCrudRepository>();
            // The offset is (CurrentPage - 1) * PageSize; for example, page 3 with size 20 gives
            // LIMIT 40,20, and page 1 always gives offset 0.
            List<ReceiptDetailHistoryDto> queryResult = crud.SqlQueryByParams<ReceiptDetailHistoryDto>(receiptSql, new object[] { orderStatus, typeList.ToList(), ownerID, page.CurrentPage == 1 ? 0 : (page.CurrentPage - 1) * page.PageSize, page.PageSize });
            // An empty page returns at once, so the detail query never runs with an empty ID list.
            if (!queryResult.Any())
            {
                return new List<ReceiptDetailHistoryDto>();
            }
            IEnumerable<string> receiptIds = queryResult.Select(n => n.RECEIPT_ID);
            // The inner join to SKU keeps only lines whose SKU exists under the receipt's
            // SKU_OWNER_ID, and the weight UOM is read from SKU rather than from the history row.
            string sql = @" select  receipt.EXTERNAL_RECEIPT_ID,RDH.RECEIPT_ID,RDH.RECEIPT_LINE_ID, RDH.OWNER_ID,  RDH.SKU_ID,RDH.SKU_NAME,       
                        RDH.WH_ID, RDH.RECEIVED_QTY, RDH.PACK_ID,RDH.PACK_QTY, 
                        SKU.GROSS_WGT_UOM AS UOM_ID,RDH.EA_UOM_ID,RDH.LOC, RDH.LPN_ID, RDH.CASE_ID,RDH.LOT,  
                        RDH.KEY_LOT,
                        RDH.IS_GENERATE_QC,
                        RDH.IS_GENERATE_PT,
                        RDH.LENGTH,
                        RDH.WIDTH,
                        RDH.HEIGHT,
                        RDH.VOLUME,
                        RDH.GROSS_WGT,
                        RDH.NET_WGT, 
                        RDH.UNIT_PRICE,        
                        RDH.EXPIRE_DATE,
                        RDH.SKU_PROPERTY,
                        RDH.EXTERNAL_LOT,        
                        RDH.PRODUCE_DATE,        
                        RDH.RECEIPT_DATE,        
                        RDH.VENDOR_ID,        
                        RDH.LOT_ATTR01,        
                        RDH.LOT_ATTR02,RDH.LOT_ATTR03,        
                        RDH.LOT_ATTR04,        
                        RDH.LOT_ATTR05,        
                        RDH.LOT_ATTR06,        
                        RDH.LOT_ATTR07,        
                        RDH.LOT_ATTR08,        
                        RDH.LOT_ATTR09,        
                        RDH.LOT_ATTR10,        
                        RDH.LOT_ATTR11,        
                        RDH.LOT_ATTR12,        
                        RDH.LOT_ATTR13,       
                        RDH.LOT_ATTR14,        
                        RDH.LOT_ATTR15,
                        RDH.LOT_ATTR16,
                        RDH.LOT_ATTR17,
                        RDH.LOT_ATTR18,
                        RDH.LOT_ATTR19,
                        RDH.LOT_ATTR20,
                        RDH.LOT_ATTR21,
                        RDH.LOT_ATTR22,
                        RDH.LOT_ATTR23,
                        RDH.LOT_ATTR24,
                        RDH.LOT_ATTR25,
                        RDH.LOT_ATTR26,
                        RDH.LOT_ATTR27,
                        RDH.LOT_ATTR28,
                        RDH.LOT_ATTR29,
                        RDH.LOT_ATTR30,
                        RDH.FACTORY_CODE,
                        RDH.STORAGE_LOCATION 
                FROM receipt_detail_history AS RDH
                JOIN receipt
                ON RDH.RECEIPT_ID=receipt.RECEIPT_ID
                JOIN SKU
                ON receipt.SKU_OWNER_ID=SKU.OWNER_ID AND RDH.SKU_ID=SKU.SKU_ID               
                WHERE   RDH.RECEIPT_ID IN ({0}) ";
            // The receipt IDs from the current page are passed as the single parameter for the IN
            // list.
            return crud.SqlQueryByParams<ReceiptDetailHistoryDto>(sql, new object[] { receiptIds.ToList() });
        }

        /// <summary>
        /// Works like the receipt feedback, but status and owner are lists and the sync flag
        /// checked is IS_EDI_SYNC_T.
        /// </summary>
        public List<ShippingDetailHistoryDTO> GetShippingDetailHistoryFeedBack(PageInfo page, List<string> ownerIDs, string orderType, List<string> orderStatus)
        {
            // The placeholders take status list, type array, owner list, offset and page size in
            // that order.
            string shippingSql = @" SELECT shipping_order_id FROM shipping_order
                                    WHERE ORDER_status_sc IN({0}) 
                                    AND ORDER_TYPE_SC in ({1}) 
                                    AND owner_id in({2}) 
                                    AND (IS_EDI_SYNC_T IS NULL OR IS_EDI_SYNC_T='N') 
                                    AND EXTERNAL_ORDER_ID IS NOT NULL AND EXTERNAL_ORDER_ID!=''                                   
                                    LIMIT {3},{4}";
            string[] typeList = orderType.Split(',');
            var crud = unity.Resolve<WMSCrudRepository>();
            // Same paging rule as the receipt query: page 2 with size 50 reads rows 50 to 99.
            var shippingOrders = crud
                .SqlQueryByParams<ShippingDetailHistoryDTO>(shippingSql, new object[] { orderStatus, typeList, ownerIDs, page.CurrentPage == 1 ? 0 : (page.CurrentPage - 1) * page.PageSize, page.PageSize });

            // Both a null and an empty result return a new empty list before the detail query.
            if (shippingOrders == null || !shippingOrders.Any())
            {
                return new List<ShippingDetailHistoryDTO>();
            }
            IEnumerable<string> shippingOrderIDs = shippingOrders.Select(n => n.SHIPPING_ORDER_ID);
            // ORDER_STATUS_SC is always 60 and SKU_PROPERTY is always 'OK' in every returned row,
            // because the query sets them as literals and does not read them from the tables.
            string sql = @"      SELECT 
                                         SDH.WH_ID,SO.EXTERNAL_ORDER_ID,SDH.SHIPPING_ORDER_ID,SDH.ORDER_LINE_ID,
                                        SDH.OWNER_ID,SDH.SKU_ID,
                                        SDH.SKU_NAME, 60 AS ORDER_STATUS_SC,  SDH.SHIPPED_QTY,
                                        SDH.PACK_ID,SDH.PACK_QTY,SKU.GROSS_WGT_UOM AS UOM_ID,  SDH.LPN_ID, 'OK' AS SKU_PROPERTY,  
                                        SDH.LOT_ATTR01,  SDH.LOT_ATTR02,SDH.LOT_ATTR03,  SDH.LOT_ATTR04,  SDH.LOT_ATTR05,  
                                        SDH.LOT_ATTR06,  SDH.LOT_ATTR07,  SDH.LOT_ATTR08,  SDH.LOT_ATTR09,
                                        SDH.LOT_ATTR10,  SDH.LOT_ATTR11,  SDH.LOT_ATTR12,  SDH.LOT_ATTR13,  
                                        SDH.LOT_ATTR14,  SDH.LOT_ATTR15,
                                        SDH.LOT_ATTR16,SDH.LOT_ATTR17,SDH.LOT_ATTR18,SDH.LOT_ATTR19,SDH.LOT_ATTR20,SDH.LOT_ATTR21,SDH.LOT_ATTR22,
                                        SDH.LOT_ATTR23,SDH.LOT_ATTR24,SDH.LOT_ATTR25,SDH.LOT_ATTR26,SDH.LOT_ATTR27,SDH.LOT_ATTR28,SDH.LOT_ATTR29,SDH.LOT_ATTR30,SDH.FACTORY_CODE,SDH.STORAGE_LOCATION 
                                    FROM shipping_detail_history AS SDH
                                    JOIN shipping_order AS SO
                                    ON SDH.SHIPPING_ORDER_ID=SO.SHIPPING_ORDER_ID
                                    JOIN SKU
                                    ON SO.SKU_OWNER_ID=SKU.OWNER_ID AND SDH.SKU_ID=SKU.SKU_ID 
                                    WHERE SO.SHIPPING_ORDER_ID IN ({0})";
            // The shipping order IDs of the current page become the one IN-list parameter.
            return crud.SqlQueryByParams<ShippingDetailHistoryDTO>(sql, new object[] { shippingOrderIDs.ToList() });
        }

        /// <summary>
        /// Records a weighing acceptance for the receipt LPN rows matching RECEIPT_ID and
        /// LOT_ATTR04. It saves grid, layer, location and weight, and it advances equipment records
        /// and the receipt once every row of the receipt has a non-zero weight.
        /// </summary>
        public void SaveSilverWeightingAcceptance(TorbezaSilverWeightingAcceptanceEditDTO silverWeightAcceptDto)
        {
            // unitofWork holds the container, while unitOfWork is the resolved unit of work; both
            // are passed on later, so keep the two names apart.
            var unitofWork = UnityTool.GetUnityContainer();
            var unitOfWork = unitofWork.Resolve<UnitOfWork<scmwmsContext>>();
            var crud = unitofWork.Resolve<CrudRepositoryBase>();
            var inboundFunction = unitofWork.Resolve<InboundFunction>();
            var inboundCommon = unitofWork.Resolve<InboundCommonMethod>();
            var torbezaServices = unitofWork.Resolve<ITorbezaService>();

            // Maps the incoming LOT_ATTR08 code to the value stored on each row further down.
            var weightingStandard = ConvertValueRegister.ResolveConvertValue
                <IConvertEnumCodeAndDescr>()
                .GetConvertDictionary("FuturesStandardType");

            // The receipt status is checked against the palletized step before anything is read or
            // changed.
            inboundFunction.CheckReceiptStatus(unitofWork, silverWeightAcceptDto.RECEIPT_ID, ReceiptStep.Palletized, false);

            var receiptDetailLpns = crud.GetByQuery<receipt_detail_lpn>(p => p.RECEIPT_ID == silverWeightAcceptDto.RECEIPT_ID && p.LOT_ATTR04 == silverWeightAcceptDto.LOT_ATTR04);

            var userName = string.Empty;
            var userInfo = UserContext.GetLoginUser();
            // Personnel IDs linked to the login user are read with the "Y" flag, made distinct,
            // and joined by commas.
            var personels = torbezaServices.GetPersonnelManageDatas(userInfo.UserID, "Y");
            if (personels != null && personels.Any())
            {
                userName = string.Join(",", personels.Select(s => s.PERSONNEL_ID).Distinct().ToArray());
                // Capped at 100 characters before it is written to RDL_UDF3.
                if (userName.Length > 100)
                {
                    userName = userName.Substring(0, 100);
                }
            }

            //LPN
            if (!string.IsNullOrEmpty(silverWeightAcceptDto.LPN))
            {
                // An existing LPN gets new grid and layer values; otherwise a new LPN is inserted
                // with New status.
                var lpn = crud.GetByID<lpn>(silverWeightAcceptDto.LPN);
                if (lpn != null)
                {
                    // Only the exact value "FuturesStandard" selects the FUTURES_* fields; the
                    // fields used must have a value, since .Value on an empty nullable throws.
                    lpn.LPN_UDF1 = "FuturesStandard".Equals(silverWeightAcceptDto.LOT_ATTR08) ?
                        Math.Round(silverWeightAcceptDto.FUTURES_GRID.Value).ToString() :
                         Math.Round(silverWeightAcceptDto.NO_FUTURES_GRID.Value).ToString();

                    lpn.LPN_UDF2 = "FuturesStandard".Equals(silverWeightAcceptDto.LOT_ATTR08) ?
                        Math.Round(silverWeightAcceptDto.FUTURES_LAYER.Value).ToString() :
                        Math.Round(silverWeightAcceptDto.NO_FUTURES_LAYER.Value).ToString();

                    crud.Update(lpn);
                }
                else
                {
                    // The new LPN takes its warehouse from the first matching receipt LPN row, or
                    // an empty string when none matched.
                    var wareHouse = receiptDetailLpns.Any() ? receiptDetailLpns.First().WH_ID : string.Empty;

                    crud.Insert(new lpn()
                    {
                        WH_ID = wareHouse,
                        LPN_ID = silverWeightAcceptDto.LPN,

                        LPN_UDF1 = "FuturesStandard".Equals(silverWeightAcceptDto.LOT_ATTR08) ?
                        Math.Round(silverWeightAcceptDto.FUTURES_GRID.Value).ToString() :
                        Math.Round(silverWeightAcceptDto.NO_FUTURES_GRID.Value).ToString(),

                        LPN_UDF2 = "FuturesStandard".Equals(silverWeightAcceptDto.LOT_ATTR08) ?
                        Math.Round(silverWeightAcceptDto.FUTURES_LAYER.Value).ToString() :
                        Math.Round(silverWeightAcceptDto.NO_FUTURES_LAYER.Value).ToString(),

                        STATUS = CommonStatus.New.ToString()

                    });
                }
            }

            // Every matching row gets the location, grid and layer from the same branch choice,
            // plus the new LPN, weight standard and difference.
            foreach (var receiptDetailLpn in receiptDetailLpns)
            {
                receiptDetailLpn.LOC = "FuturesStandard".Equals(silverWeightAcceptDto.LOT_ATTR08) ?
                    silverWeightAcceptDto.FUTURES_LOC : silverWeightAcceptDto.NO_FUTURES_LOC;

                receiptDetailLpn.RDL_UDF9 = "FuturesStandard".Equals(silverWeightAcceptDto.LOT_ATTR08) ?
                    Math.Round(silverWeightAcceptDto.FUTURES_GRID.Value).ToString() : Math.Round(silverWeightAcceptDto.NO_FUTURES_GRID.Value).ToString();

                receiptDetailLpn.RDL_UDF10 = "FuturesStandard".Equals(silverWeightAcceptDto.LOT_ATTR08) ?
                    Math.Round(silverWeightAcceptDto.FUTURES_LAYER.Value).ToString() : Math.Round(silverWeightAcceptDto.NO_FUTURES_LAYER.Value).ToString();

                // The weight is rounded to 6 places, so 12.3456789 is stored as "12.345679".
                receiptDetailLpn.LOT_ATTR03 = Math.Round(silverWeightAcceptDto.LOT_ATTR03.Value, 6).ToString();

                if (!string.IsNullOrEmpty(userName))
                {
                    receiptDetailLpn.RDL_UDF3 = userName;
                }

                receiptDetailLpn.LPN_ID = silverWeightAcceptDto.LPN;
                // The indexer lookup uses the raw LOT_ATTR08 code as its key.
                receiptDetailLpn.LOT_ATTR08 = weightingStandard[silverWeightAcceptDto.LOT_ATTR08];
                receiptDetailLpn.WEIGHT_DIFFERENCE = silverWeightAcceptDto.DIFF_VALUE;

                // Called before each Update on all three row types, so it stays in that order.
                AutoFillModelData(receiptDetailLpn);

                crud.Update(receiptDetailLpn);
            }

            // Reloads every receipt LPN row of the receipt and appends the rows updated above
            // before the completeness check.
            var acceptances = crud.GetByQuery<receipt_detail_lpn>(p => p.RECEIPT_ID == silverWeightAcceptDto.RECEIPT_ID);
            acceptances.AddRange(receiptDetailLpns);

            var weight = default(decimal);
            // The block runs only if no row has an empty LOT_ATTR03 or a value that parses to
            // zero; for example, "0.000000" blocks it, while "5.2" and values that fail to parse
            // do not.
            if (!acceptances.Any(a => string.IsNullOrEmpty(a.LOT_ATTR03) || (decimal.TryParse(a.LOT_ATTR03, out weight) && weight == decimal.Zero)))
            {
                var user = UserContext.GetLoginUser();
                crud.GetByQuery<receipt_equipment_detail>(q => q.RECEIPT_ID == silverWeightAcceptDto.RECEIPT_ID).ForEach(f =>
                {
                    // Every equipment detail of the receipt gets status "40" and a timestamp
                    // string in yyyy-MM-dd HH:mm:ss form.
                    f.EQIPMENT_STATUS = "40";
                    f.EQUIPMENT_UDF2 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    AutoFillModelData(f);
                    crud.Update(f);
                });
                // Only equipment status rows already at "40" get begin and end times set to now
                // and the current user as executor.
                crud.GetByQuery<receipt_equipment_status>(s => s.RECEIPT_ID == silverWeightAcceptDto.RECEIPT_ID).ToList().Where(w => w.STATUS == "40").ToList().ForEach(f =>
                {
                    f.EXECUTE_B_DATE = DateTime.Now;
                    f.EXECUTE_E_DATE = DateTime.Now;
                    f.EXECUTE_BY = user.UserID;
                    AutoFillModelData(f);
                    crud.Update(f);
                });
                // Moves the receipt on with operation code InboundInfoService_000141, using both
                // the container and _unitofWork.
                inboundCommon.ReceiptOperationNew(silverWeightAcceptDto.RECEIPT_ID, string.Empty, "InboundInfoService_000141", string.Empty, "InboundInfoService_000141", unitofWork, _unitofWork);
            }

            // Runs only after every step above has finished without an exception, so all updates,
            // inserts and the receipt operation go through this one commit.
            unitOfWork.Commit(true);
        }
    }
}
