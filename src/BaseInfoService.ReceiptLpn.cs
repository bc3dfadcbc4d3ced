/*
 * Serves the receipt pallet (LPN) screens and their device calls: one method runs a paged query
 * that adds location, area, LPN and purchase order data to each receipt_detail_lpn row, and the
 * others save, update, cancel or delete pallet records. Each method first calls
 * UnityTool.GetUnityContainer(ref wh) to get a context for the warehouse, then resolves its
 * repositories, InboundInfoService and unit of work from that context. The write methods hand the
 * work to InboundInfoService and turn its outcome into a WebApiResult whose EXEC_RESULT is "Y" or
 * "N".
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DataEntityFrameworkCore.Entity;
using Quantum.Framework.Log.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using WmsAutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息
    /// </summary>
   public partial class BaseInfoService
    {
        /// <summary>
        /// Loads one page of receipt_detail_lpn rows. It then fills each row's DTO with related
        /// data, using lookups that load all the related rows in one batch per table. Note that
        /// queryparameters is changed in place: its SortField is rewritten and condition items are
        /// appended, so the caller's object is different after the call.
        /// </summary>
        public List<ReceiptDetailLpnQueryDTO> GetPalletizedDetailGeneral(SearchParameters queryparameters, WHConfigQueryDTO wh, bool ischeckarea, List<string> areaidList)
        {
            string queryOther = string.Empty;
            List<ReceiptDetailLpnQueryDTO> result = new List<ReceiptDetailLpnQueryDTO>();
            IWmsWorkContext context = UnityTool.GetUnityContainer(ref wh);
            var receiptDetailLpnRepository = context.Resolve<CrudRepository<receipt_detail_lpn>>();
            var lpnRepository = context.Resolve<CrudRepository<lpn>>();
            var locationRepository = context.Resolve<CrudRepository<location>>();
            var areaDetailRepository = context.Resolve<CrudRepository<area_detail>>();
            var baseRepository = context.Resolve<CrudRepositoryBase>();
            #region
            //获取附加查询参数，伪装查询，用于关联表的排序
            if (queryparameters.PageInfo.SortField != null)
            {
                if (queryparameters.PageInfo.SortField.Contains("PK_LOGICAL_LOC")|| queryparameters.PageInfo.SortField.Contains("PT_LOGICAL_LOC"))
                {
                    var sorts = queryparameters.PageInfo.SortField.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    // Example: SortField "LOC asc,PK_LOGICAL_LOC desc" becomes "LOC asc" here, and
                    // queryOther becomes "PK_LOGICAL_LOC desc" on the next line. Any term that
                    // merely contains either name is moved.
                    queryparameters.PageInfo.SortField = string.Join(",", sorts.Where(w => !w.Contains("PK_LOGICAL_LOC") && !w.Contains("PT_LOGICAL_LOC")).ToArray());
                    queryOther = string.Join(",", sorts.Where(w =>  w.Contains("PK_LOGICAL_LOC") || w.Contains("PT_LOGICAL_LOC")).ToArray());

                }
            }
            #endregion
            // Adds the user's OWNER authority conditions, which restricts the rows to owners the
            // user is allowed to see.
            queryparameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(context, new string[] { "OWNER" }));

            if (ischeckarea)
            {
                // The area or location authority filter is added only when the caller asks for it.
                CommonMethod. SearchAddAuthAreaOrLoc<receipt_detail_lpn>(queryparameters, wh, null, null);
            }
            // A non-null list turns on the extra location filter even when it is empty. A null
            // list skips the filter entirely.
            if (areaidList != null)
            {
               var IsAreaAuthSwitch =  CommonMethod.IsAreaAuthSwitchOn(context);

                if(IsAreaAuthSwitch)
                {
                    var locs =CommonMethod.GetValidAuthorizationLocs(UserContext.GetLoginUser(), UserContext.GetUserSessionID(), wh, false, context,areaidList);
                    // Restricts LOC to the authorized locations found for the given areas. This
                    // applies only when the area authority switch is on.
                    queryparameters.QueryModel.Items.Add(new ConditionItem("LOC", QueryMethod.IN, locs.ToArray()));
                }
            }

            #region
            // Only the rows of the requested page are loaded. All of the lookups below are limited
            // to the keys found in this page.
            List<receipt_detail_lpn> receiptDetailLpns = receiptDetailLpnRepository.GetByPage(queryparameters).ToList();
            List<string> locs1 = receiptDetailLpns.Select(s => s.LOC).Distinct().ToList();
            List<location> locModels = locationRepository.GetByQuery(q => locs1.Contains(q.LOC)).ToList();
            List<string> zooes = locModels.Select(s => s.ZONE_ID).Distinct().ToList();
            // Areas are found by zone. If one zone has more than one area_detail row, the row
            // matching first below decides AREA_ID.
            List<area_detail> areaDetails = areaDetailRepository.GetByQuery(q => zooes.Contains(q.ZONE_ID)).ToList();
            List<string> lpnids = receiptDetailLpns.Select(s => s.LPN_ID).Distinct().ToList();
            List<lpn> lpns = lpnRepository.GetByQuery(q => lpnids.Contains(q.LPN_ID)).ToList();
            List<string> receiptIds = receiptDetailLpns.Select(s => s.RECEIPT_ID).Distinct().ToList();
            List<decimal> receiptLinedIds = receiptDetailLpns.Select(s => s.RECEIPT_LINE_ID).Distinct().ToList();
            // The two Contains filters are applied separately, so the query can return lines whose
            // RECEIPT_ID and LINE_ID come from different rows. The exact pair is matched inside
            // the loop.
            List<receipt_detail> receipts = baseRepository.GetByQuery<receipt_detail>(q => receiptIds.Contains(q.RECEIPT_ID) && receiptLinedIds.Contains(q.LINE_ID)).ToList();
            foreach (var item in receiptDetailLpns)
            {
                ReceiptDetailLpnQueryDTO receiptdetaillpndto = new ReceiptDetailLpnQueryDTO();
                Mapper.Map(item, receiptdetaillpndto);
                // A row with no LOC, or whose location is not found, keeps ZONE_ID, AREA_ID and
                // both logical locations empty.
                if (!string.IsNullOrEmpty(receiptdetaillpndto.LOC))
                {
                    location locmodel = locModels.FirstOrDefault(f => f.LOC == receiptdetaillpndto.LOC);
                    if (locmodel != null)
                    {
                        receiptdetaillpndto.ZONE_ID = locmodel.ZONE_ID;
                        receiptdetaillpndto.PK_LOGICAL_LOC = locmodel.PK_LOGICAL_LOC;
                        receiptdetaillpndto.PT_LOGICAL_LOC = locmodel.PT_LOGICAL_LOC;
                        area_detail areaDetail = areaDetails.FirstOrDefault(f => f.ZONE_ID == locmodel.ZONE_ID);
                        if (areaDetail != null)
                        {
                            receiptdetaillpndto.AREA_ID = areaDetail.AREA_ID;
                        }
                    }
                }
                // Runs after the location fields are set and before LPN_DTO is attached, so it
                // sees the zone and area data but not the LPN.
                receiptdetaillpndto = receiptdetaillpndto.ToConvertValue<ReceiptDetailLpnQueryDTO>(true);
                if (!string.IsNullOrEmpty(receiptdetaillpndto.LPN_ID))
                {
                    lpn lpnModel = lpns.FirstOrDefault(f => f.LPN_ID == receiptdetaillpndto.LPN_ID);
                    if (lpnModel != null)
                    {
                        receiptdetaillpndto.LPN_DTO = Mapper.Map<lpn, LpnEditDTO>(lpnModel);
                    }
                    else
                    {
                        // When an LPN_ID has no lpn record, LPN_DTO is given a placeholder with an
                        // empty LPN_ID, so it is not null. When the row's LPN_ID is itself empty,
                        // LPN_DTO stays unset.
                        receiptdetaillpndto.LPN_DTO = new LpnEditDTO() { LPN_ID = "" };
                    }
                }
                // Matches on both receipt id and line id, which filters out the extra lines loaded
                // by the query above.
                var receipt = receipts.FirstOrDefault(f => f.RECEIPT_ID == item.RECEIPT_ID && f.LINE_ID == item.RECEIPT_LINE_ID);
                if (receipt != null)
                {
                    receiptdetaillpndto.PO_ID = receipt.PO_ID;
                    receiptdetaillpndto.PO_LINE_ID = receipt.PO_LINE_ID;
                }
                result.Add(receiptdetaillpndto);
            }
            if (result.Count > 0 && !string.IsNullOrEmpty(queryOther))
            {
                // Dynamic string ordering on the location sort terms that were split off above. It
                // sorts only this page's rows in memory, not the whole result set.
                return result.OrderBy(queryOther).ToList();
            }
            #endregion
            return result;
        }

        /// <summary>
        /// 基于RDT 的接口，新旧客户端都会调
        /// 收货主界面上收
        /// </summary>
        /// <param name="receiptLpnDto"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public WebApiResult SaveReceiptLpn(ReceiptDetailLpnEditDTO receiptLpnDto, WHConfigQueryDTO wh)
        {
            IWmsWorkContext context = UnityTool.GetUnityContainer(ref wh);
            InboundInfoService inboundService = context.Resolve<InboundInfoService>();
            if (receiptLpnDto != null)
            {
                // A missing quantity, or one at zero or below, is rejected before any conversion
                // or save takes place.
                if (receiptLpnDto.PALLETIZED_QTY == null || receiptLpnDto.PALLETIZED_QTY <= 0)
                {
                   return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG =C.R("WebApiService_000082") };
                }
                receiptLpnDto = receiptLpnDto.ToConvertValue<ReceiptDetailLpnEditDTO>(false);
                // An empty error message means the manual palletize succeeded. Any other text is
                // returned as the failure message.
                string errmsg = inboundService.SaveManualPalletized(receiptLpnDto, receiptLpnDto.RECEIPT_ID, wh);

                if (string.IsNullOrEmpty(errmsg))
                {
                    // Reloads every line of the receipt after the save, so the totals below
                    // include the new quantity.
                    var receiptDetails = UnityTool.GetUnityContainer(ref wh).Resolve<CrudRepository<receipt_detail>>().GetByQuery(q => q.RECEIPT_ID == receiptLpnDto.RECEIPT_ID);
                    var receiptDetail = receiptDetails.FirstOrDefault(f => f.LINE_ID == receiptLpnDto.RECEIPT_LINE_ID);
                    var ispalletizedqty = receiptDetails.Sum(s => s.PALLETIZED_QTY);
                    var walpalletizedqty = receiptDetails.Sum(s => s.EXPECTED_QTY);
                    // This is the status of the whole receipt. For example, palletized 0 of 10
                    // gives "N", 4 of 10 gives "P", and 10 or more of 10 gives "Y". It is returned
                    // as CHN_STATUS, while STATUS describes only the current line.
                    var status = ispalletizedqty == 0 ? "N" : ispalletizedqty >= walpalletizedqty ? "Y" : "P";
                    //报检状态，上架数量小于计划数量
                    if (receiptDetail.EXPECTED_QTY > receiptDetail.PALLETIZED_QTY && receiptDetail.PALLETIZED_QTY > 0)
                    {
                        // Partially palletized line. QTY is worked out from the line's expected
                        // and palletized quantities through CommonMethod.GetDecReduce. Note that
                        // ID is taken from the DTO's LINE_ID, not its RECEIPT_LINE_ID.
                        return new WebApiResult { EXEC_RESULT = "Y", STATUS = "P", CHN_STATUS = status, ID = receiptLpnDto.LINE_ID, QTY = CommonMethod.GetDecReduce(receiptDetail.EXPECTED_QTY, receiptDetail.PALLETIZED_QTY).ToString() };
                    }
                    //上架，上架数量>0 且上架数量大于等于计划数量
                    if (receiptDetail.PALLETIZED_QTY > 0 && receiptDetail.EXPECTED_QTY <= receiptDetail.PALLETIZED_QTY)
                    {
                        return new WebApiResult { EXEC_RESULT = "Y", STATUS = "Y", CHN_STATUS = status, ID = receiptLpnDto.LINE_ID };
                    }
                    // Reached when the line's palletized quantity is zero or less, so STATUS is
                    // "N".
                    return new WebApiResult { EXEC_RESULT = "Y", STATUS = "N", CHN_STATUS = status, ID = receiptLpnDto.LINE_ID };
                }
                else
                {
                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = errmsg };
                }
            }
           
            return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG =C.R("WebApiService_000083") };
        }
        /// <summary>
        /// 新版客户端更新收货要求
        /// </summary>
        /// <param name="receiptLpnDto"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public WebApiResult SaveReceiptLpnUpdateUdf(ApiReceiptLpnUdfEditDTO receiptLpnDto, WHConfigQueryDTO wh)
        {
            IWmsWorkContext context = UnityTool.GetUnityContainer(ref wh);
            var baseRepository = context.Resolve<CrudRepositoryBase>();
            var inboundService = context.Resolve<InboundInfoService>();
            var uow = context.Resolve<UnitOfWork<scmwmsContext>>();
            // RECEIPT_ID is required, plus either LINE_ID or LPN_ID. When both are given, LINE_ID
            // takes precedence.
            if (receiptLpnDto != null && !string.IsNullOrEmpty(receiptLpnDto.RECEIPT_ID) && (!string.IsNullOrEmpty(receiptLpnDto.LINE_ID) || !string.IsNullOrEmpty(receiptLpnDto.LPN_ID)))
            {
                receipt_detail_lpn model = null;
                if (!string.IsNullOrEmpty(receiptLpnDto.LINE_ID))
                {
                    model = baseRepository.GetByID<receipt_detail_lpn>(receiptLpnDto.RECEIPT_ID, receiptLpnDto.LINE_ID);
                    // On the line path, the DTO's values are mapped onto the loaded row. RDL_UDF5
                    // is not computed here, so the returned STATUS is whatever value the DTO
                    // carried.
                    model = CommonMethod.MapData(receiptLpnDto, model);
                }
                else if (!string.IsNullOrEmpty(receiptLpnDto.LPN_ID))
                {
                    var receiptDetailLpns = baseRepository.GetByQuery<receipt_detail_lpn>(q => q.RECEIPT_ID == receiptLpnDto.RECEIPT_ID && q.LPN_ID == receiptLpnDto.LPN_ID).ToList();
                    // When several rows share this LPN on the receipt, only the first one returned
                    // is updated.
                    model = receiptDetailLpns.FirstOrDefault();
                    if (model != null)
                    {
                        // Sets the check flag: "Y" when UDF9, UDF10 and LOC all equal the stored
                        // row, otherwise "E". Only RDL_UDF5 is copied onto the model, and the flag
                        // is returned as STATUS.
                        if (model.RDL_UDF9 == receiptLpnDto.RDL_UDF9 && model.RDL_UDF10 == receiptLpnDto.RDL_UDF10 && model.LOC == receiptLpnDto.LOC)
                        {
                            receiptLpnDto.RDL_UDF5 = "Y";
                        }
                        else { receiptLpnDto.RDL_UDF5 = "E"; }
                        model.RDL_UDF5 = receiptLpnDto.RDL_UDF5;
                    }
                }
                if (model != null)
                {
                    // Stages the save on the shared unit of work without committing it. The commit
                    // happens below, so both calls must use the same uow taken from this context.
                    inboundService.SavePalletizedNoCommit(true, null, null, null, null, null, null, model, null, context, uow, wh);
                }
                else
                {
                    // Returned when no row matched the line or the LPN. Nothing is committed in
                    // that case.
                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG =C.R("WebApiService_000084") };
                }
                uow.Commit(true);
                return new WebApiResult { EXEC_RESULT = "Y", ERROR_MSG =C.R("WebApiService_000085"), STATUS = receiptLpnDto.RDL_UDF5 };
            }
            return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG =C.R("WebApiService_000083") };
        }

        /// <summary>
        /// 取消打板
        /// </summary>
        /// <param name="receiptid"></param>
        /// <param name="lineids"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public WebApiResult CancelReceiptLpn(string receiptid, string lineids, WHConfigQueryDTO wh)
        {
            IWmsWorkContext context = UnityTool.GetUnityContainer(ref wh);
            InboundInfoService inboundService = context.Resolve<InboundInfoService>();

            if (!string.IsNullOrEmpty(receiptid))
            {
                // lineids is passed through unparsed. How it is split into line ids is decided by
                // CancelPalletized.
                var resultlist = inboundService.CancelPalletized(receiptid, lineids, wh);

                // The call succeeds only when no result has IS_OK "N", so an empty result list
                // also counts as success.
                if (resultlist.FirstOrDefault(f => f.IS_OK == "N") == null)
                {
                    return new WebApiResult { EXEC_RESULT = "Y", ERROR_MSG =C.R("WebApiService_000086") };
                }
                // Only the message of the first failing item is returned. Messages from any later
                // failures are dropped.
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = resultlist.FirstOrDefault(f => f.IS_OK == "N").ERROR_MSG };
            }
            return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG =C.R("WebApiService_000087") };
        }
        /// <summary>
        /// 删除上架记录
        /// </summary>
        /// <param name="receiptid"></param>
        /// <param name="lineids"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public WebApiResult DeleteReceiptLpn(string receiptid, string lineids, WHConfigQueryDTO wh)
        {
            IWmsWorkContext context = UnityTool.GetUnityContainer(ref wh);
            InboundInfoService inboundService = context.Resolve<InboundInfoService>();

            if (!string.IsNullOrEmpty(receiptid))
            {
                // Uses the same pattern as the cancel call. The result is "Y" unless some item has
                // IS_OK "N", and then the first failure's message is returned.
                var resultlist = inboundService.DeletePalletizedDetail(receiptid, lineids, wh);

                if (resultlist.FirstOrDefault(f => f.IS_OK == "N") == null)
                {
                    return new WebApiResult { EXEC_RESULT = "Y", ERROR_MSG = C.R("WebApiService_000086") };
                }
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = resultlist.FirstOrDefault(f => f.IS_OK == "N").ERROR_MSG };
            }
            // A missing receipt id is rejected before the inbound service is called.
            return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000087") };
        }
    }
}
