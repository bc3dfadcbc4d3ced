/*
 * Turns one allocation request into an inventory ownership-transfer order. It checks the From and
 * To line lists and the quantities, builds and saves the header through SaveInvOtransfer, then
 * builds detail lines and passes them to SaveInvOtransferInfo, whose results become the return
 * value. How quantities spread over detail lines depends on the shape of the request: many From
 * lines to one To line, one From line to many To lines, or one to one. Two optional branches wrap
 * the header save: before it, fields from a shipping order in another warehouse are copied onto
 * the header; after it, the saved header gets date stamps and either the source order's UDF or
 * inventory history is changed. Failed checks and exceptions inside the main try block come back
 * as SyncResult entries with IS_OK "N".
 */
using Autofac;
using SCM.Contract.Common;
using SCM.Contract.RoleManage.IService.Proxy;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Rule;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using QUtility = Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Validation;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.Service.Tools;
using System.Data;
using SCM.WMS7.DTO.Other.ORM;
using Dapper;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Log;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// Returns at the first failed check with a single failed SyncResult. On success it returns
        /// whatever SaveInvOtransferInfo reports for the detail lines. allocateQty and toQty are
        /// decimal strings, and an empty string counts as zero, which then fails validation.
        /// </summary>
        public List<SyncResult> SaveInvOtransferAllocate(List<InvOtransferDetailFromData> FromList, List<InvOtransferDetailToData> ToList, string allocateQty, string surplusQty, string toQty, WHConfigQueryDTO wh, IWmsWorkContext unity = null, string shippingOrderId = null, bool IsCustomization = false, string fromWhid = "", bool isPalletOwner = false, string shippingOrderId2 = "", string logId = "")
        {
            if (!string.IsNullOrEmpty(logId))
            {
                // When a logId is supplied, it is set as the log transaction id before anything
                // else in this method logs.
                QUtility.Log.LogEx.SetTransactionId(logId);
            }
            var syncResults = new List<SyncResult>();
            //获取登陆用户
            string userId = UserContext.GetUserSessionID();
            //获取缓存实例
            CacheManager cache = CacheManager.GetCache();
            // defaultWh only fills WH_ID on failure results; when it is null, WH_ID is an empty
            // string.
            DTO_WMS_WAREHOUSE_INFO defaultWh = CommonHelper.GetWarehouseFromSession();
            // When the caller passes no work context, one is built from wh. wh goes by ref, so
            // that helper may replace it.
            if (unity == null)
                unity = UnityTool.GetUnityContainer(ref wh);
            DTO_LOGIN_USER_INFO currUser = UserContext.GetLoginUser();
            try
            {
                // A null list throws here and is reported through the catch block; an empty list
                // is rejected with a message.
                if (FromList.Count == 0 || ToList.Count == 0)
                {
                    syncResults.Add(new SyncResult() { WH_ID = defaultWh == null ? string.Empty : defaultWh.WH_GID, DATA_ID = "", DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("InvInfoService_000566") });
                    return syncResults;
                }
                // decimal.Parse throws on non-numeric text, and the catch block turns that into a
                // failed result.
                decimal dAllocateQty = string.IsNullOrEmpty(allocateQty) ? decimal.Zero : decimal.Parse(allocateQty);
                decimal dToQty = string.IsNullOrEmpty(toQty) ? decimal.Zero : decimal.Parse(toQty);
                if (dAllocateQty <= decimal.Zero)
                {
                    syncResults.Add(new SyncResult() { WH_ID = defaultWh == null ? string.Empty : defaultWh.WH_GID, DATA_ID = "", DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("InvInfoService_000567") });
                    return syncResults;
                }
                if (dToQty <= decimal.Zero)
                {
                    syncResults.Add(new SyncResult() { WH_ID = defaultWh == null ? string.Empty : defaultWh.WH_GID, DATA_ID = "", DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("InvInfoService_000568") });
                    return syncResults;
                }
                if (FromList.Count > 1 && ToList.Count == 1)
                {
                    if (Convert.ToInt32(dToQty) % FromList.Count > 0)
                    {
                        syncResults.Add(new SyncResult() { WH_ID = defaultWh == null ? string.Empty : defaultWh.WH_GID, DATA_ID = "", DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("InvInfoService_000569") });
                        return syncResults;
                    }
                }
                // This is the same even-split rule for one-to-many, with toQty divided by the To
                // count.
                if (FromList.Count == 1 && ToList.Count > 1)
                {
                    if (Convert.ToInt32(dToQty) % ToList.Count > 0)
                    {
                        syncResults.Add(new SyncResult() { WH_ID = defaultWh == null ? string.Empty : defaultWh.WH_GID, DATA_ID = "", DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("InvInfoService_000570") });
                        return syncResults;
                    }
                }


                InvOtransferEditDTO invotransferEdit = new InvOtransferEditDTO();
                // The header owners come only from the first line of each list.
                InvOtransferDetailFromData firstindetail = FromList.FirstOrDefault();
                InvOtransferDetailToData firstoutdetail = ToList.FirstOrDefault();

                invotransferEdit.OWNER_ID = firstindetail.OWNER_ID;
                invotransferEdit.TO_OWNER_ID = firstoutdetail.TO_OWNER_ID;
                invotransferEdit.OTRANSFER_STATUS_SC = "10";
                // Each coded header field takes the first key of its system-code dictionary and
                // falls back to a fixed code when the dictionary is null or empty.
                var kvOtransferMode = CommonMethod.GetSysCodeDictonary("OTransferMode", unity);
                if (kvOtransferMode != null && kvOtransferMode.Count > 0)
                    invotransferEdit.OTRANSFER_MODE_SC = kvOtransferMode.FirstOrDefault().Key;
                else
                    invotransferEdit.OTRANSFER_MODE_SC = "Normal";
                var kvOtransferReason = CommonMethod.GetSysCodeDictonary("OTransferReason", unity);
                if (kvOtransferReason != null && kvOtransferReason.Count > 0)
                    invotransferEdit.OTRANSFER_REASON_SC = kvOtransferReason.FirstOrDefault().Key;
                else
                    invotransferEdit.OTRANSFER_REASON_SC = "Normal";
                var kvOtransferType = CommonMethod.GetSysCodeDictonary("OTransferType", unity);
                if (kvOtransferType != null && kvOtransferType.Count > 0)
                    invotransferEdit.OTRANSFER_TYPE_SC = kvOtransferType.FirstOrDefault().Key;
                else
                    invotransferEdit.OTRANSFER_TYPE_SC = "Normal";
                var kvOrderFrom = CommonMethod.GetSysCodeDictonary("TransferFrom", unity);
                if (kvOrderFrom != null && kvOrderFrom.Count > 0)
                    invotransferEdit.ORDER_FROM_SC = kvOrderFrom.FirstOrDefault().Key;
                else
                    invotransferEdit.ORDER_FROM_SC = "FromManual";

                invotransferEdit.IS_EDI_SYNC_FLG = "N";
                invotransferEdit.CREATED_BY = currUser.UserID;
                invotransferEdit.UPDATED_BY = currUser.UserID;
                invotransferEdit.EXTERNAL_OTRANSFER_ID = shippingOrderId;
                // The charge object is the From owner taken from the first From line.
                invotransferEdit.CHARGE_OBJECT_ID = firstindetail.OWNER_ID;

                // This branch runs before the save, so anything it sets is stored with the header.
                if (IsCustomization && !string.IsNullOrEmpty(fromWhid))
                {
                    var currUser2 = UserContext.GetLoginUser();
                    // Only warehouses returned for the current user are searched, matched on
                    // WH_ID. If none matches, the header keeps no second external id.
                    var wareInfoquery = UserInfoServiceProxy.GetInstance().GetWmsWareHouses(currUser2.UserID).Where(w => w.WH_ID == fromWhid).ToList();
                    var wareInfo = wareInfoquery?.FirstOrDefault();
                    if (wareInfo != null)
                    {
                        using (var scope = UnityTool.GetCreateChildContainer(wareInfo))
                        {
                            var _repo = scope.Resolve<CrudRepositoryBase>();
                            // shippingOrderId is looked up as a shipping_order key in that
                            // warehouse; if it is not found, the header is saved without these two
                            // fields.
                            var shippingOrder = _repo.GetByID<shipping_order>(shippingOrderId);
                            if (shippingOrder != null)
                            {
                                invotransferEdit.EXTERNAL_OTRANSFER_ID2 = shippingOrder.EXTERNAL_ORDER_ID;
                                // The ship date goes into OTR_UDF3 as text in the default ToString
                                // format.
                                invotransferEdit.OTR_UDF3 = shippingOrder.ACTUAL_SHIP_DATE.ToString();
                            }
                        }

                    }
                }
                QUtility.Log.LogEx.LogInfo("开始组织货权转移单;" + invotransferEdit.JsonSerializer());

                // An empty return means success; any other value is a resource key used for the
                // error in the else branch. OTRANSFER_ID is read from the DTO only after this
                // call.
                string flag = SaveInvOtransfer(invotransferEdit, wh);
                QUtility.Log.LogEx.LogInfo("货权转移单创建成功，单号为;" + invotransferEdit.OTRANSFER_ID);
                if (string.IsNullOrEmpty(flag))
                {
                    #region 定制逻辑  RQ211128006
                    string OTRANSFER_ID = invotransferEdit.OTRANSFER_ID;
                    LogEx.LogInfo("达能定制逻辑开始，对应需求号：RQ211128006");
                    // The pallet-owner branch runs only after the header is saved, because it
                    // needs the generated OTRANSFER_ID. Here fromWhid is matched against WH_GID
                    // or WH_ID, while the customization branch above matches it against WH_ID.
                    if (isPalletOwner && !string.IsNullOrEmpty(shippingOrderId2) && !string.IsNullOrEmpty(fromWhid))
                    {
                        var currUser2 = UserContext.GetLoginUser();
                        // Unlike the earlier lookup, this one accepts a match on either WH_GID or
                        // WH_ID and takes the first match.
                        var wareInfoquery = UserInfoServiceProxy.GetInstance().GetWmsWareHouses(currUser2.UserID).Where(w => w.WH_GID == fromWhid || w.WH_ID == fromWhid).ToList();
                        var wareInfo = wareInfoquery?.FirstOrDefault();
                        using (var scope = UnityTool.GetCreateChildContainer(wareInfo))
                        {
                            var scopeRepo = scope.Resolve<CrudRepositoryBase>();
                            // units belongs to the source warehouse, so the shipping_udf change
                            // made through scopeRepo is committed by units.Commit below.
                            var units = scope.Resolve<UnitOfWork<scmwmsContext>>();
                            var shippingOrder = scopeRepo.GetByID<shipping_order>(shippingOrderId2);
                            // shipping_udf is fetched with the same key as the shipping order.
                            var shippingUdf = scopeRepo.GetByID<shipping_udf>(shippingOrderId2);
                            // The just-saved header is reloaded through _repo, not the scoped
                            // repository. If shippingUdf or SO_UDF11 is null, Convert.ToDateTime
                            // returns DateTime.MinValue and OTR_UDF1 becomes 0001-01-01, which the
                            // date check below treats as unset.
                            var otransfer = _repo.GetByID<inv_otransfer>(OTRANSFER_ID);
                            //货权转移单生成时修改其UDF1和UDF2
                            otransfer.OTR_UDF1 = Convert.ToDateTime(shippingUdf?.SO_UDF11).ToString("yyyy-MM-dd");
                            // CREATED_DATE must have a value, because .Value throws otherwise.
                            // Both UDFs hold day-only text, so the later comparison is by calendar
                            // day.
                            otransfer.OTR_UDF2 = otransfer.CREATED_DATE.Value.ToString("yyyy-MM-dd");
                            _repo.Update(otransfer);
                            //生成的货权转移单至货主若是STD，则修改其来源仓库的SO的UDF15为11
                            if (invotransferEdit.TO_OWNER_ID == "STD")
                            {
                                // If no UDF row exists, only an error is logged and nothing on the
                                // source side changes.
                                if (shippingUdf != null)
                                {
                                    shippingUdf.SO_UDF15 = "11";
                                    scopeRepo.Update(shippingUdf);
                                    LogEx.LogInfo("货权转移单" + OTRANSFER_ID + "的至货主为STD，更改来源仓" + fromWhid + "的出库订单【" + shippingOrderId2 + "】自定义15为Y");
                                }
                                else
                                {
                                    LogEx.LogError("未找到货权转移单" + OTRANSFER_ID + "的至货主为STD，来源仓" + fromWhid + "的出库订单【" + shippingOrderId2 + "】");
                                }
                            }
                            else
                            {
                                //若生成的至货主不是STD，校验货权转移单UDF1和UDF2日期是否一致
                                DateTime otr_udf1 = Convert.ToDateTime(otransfer.OTR_UDF1);
                                DateTime otrder_udf2 = Convert.ToDateTime(otransfer.OTR_UDF2);
                                LogEx.LogInfo("货权转移单" + OTRANSFER_ID + "的至货主为托盘货主【" + invotransferEdit.TO_OWNER_ID + "】，开始校验一下逻辑：");
                                LogEx.LogInfo("生成“至货主”为“托盘货主”的货权转移单后，校验货权转移单上UDF2与UDF1记录的日期是否一致，若不一致");
                                LogEx.LogInfo("则删除该托盘仓下（从签收日期第二天至货权转移单生成当天之内的时间）Telvovik2 货主的库存快照");
                                // This runs only when the two days differ and UDF1 held a real
                                // date. It deletes history for the header OWNER_ID, which is the
                                // From owner, not the To owner.
                                if (otr_udf1 != otrder_udf2 && otr_udf1 != DateTime.MinValue)
                                {
                                    // UDF1 on day D and UDF2 on day D+3 give a window from D+1
                                    // 00:00:00 to D+2 23:59:59. When UDF2 is D+1, or earlier than
                                    // UDF1, the start lies after the end and no rows match.
                                    var startTime = Convert.ToDateTime(otr_udf1.ToString("yyyy-MM-dd 00:00:00")).AddDays(1);
                                    var endTime = Convert.ToDateTime(otrder_udf2.ToString("yyyy-MM-dd 23:59:59")).AddDays(-1);
                                    var hislist = _repo.GetByQuery<inventory_history>(s => s.CREATED_DATE >= startTime && s.CREATED_DATE <= endTime && s.OWNER_ID == invotransferEdit.OWNER_ID);
                                    if (hislist.Any())
                                    {
                                        foreach (var item in hislist)
                                        {
                                            _repo.Delete(item);
                                        }
                                    }
                                }
                            }
                            // The source-warehouse changes commit first, then _punitOfWork
                            // commits. These are two separate commits, so if the second throws,
                            // the first stays committed.
                            units.Commit();
                            _punitOfWork.Commit();
                        }
                    }
                    #endregion

                    //处理货权转移单明细
                    List<InvOtransferDetailEditDTO> otransferdetails = new List<InvOtransferDetailEditDTO>();
                    // LINE_ID numbering starts at 1 and rises by one for each line added.
                    int detailindex = 1;
                    // When both lists hold more than one line, none of the branches below runs and
                    // an empty detail list is passed on.
                    if (FromList.Count > 1 && ToList.Count == 1)
                    {
                        foreach (var indetail in FromList)
                        {
                            InvOtransferDetailEditDTO otransferdetail = new InvOtransferDetailEditDTO();
                            otransferdetail.OTRANSFER_ID = OTRANSFER_ID;
                            otransferdetail = CommonMethod.MapData(indetail, otransferdetail, null, "", false, false, true, false);
                            otransferdetail.LINE_ID = detailindex;
                            // This reads the quantity that mapping the From line put on the
                            // detail.
                            decimal indetailqty = CommonMethod.GetDecValue(otransferdetail.OTRANSFER_QTY);
                            // Each From line is used whole while the allocation covers it, and the
                            // last one is cut to what remains. Example: allocating 25 over From
                            // lines of 10, 10 and 10 gives 10, 10 and 5, then the loop stops.
                            if (dAllocateQty >= indetailqty)
                            {
                                dAllocateQty -= CommonMethod.GetDecValue(otransferdetail.OTRANSFER_QTY);
                            }
                            else
                            {
                                otransferdetail.OTRANSFER_QTY = dAllocateQty;
                                dAllocateQty = decimal.Zero;
                            }
                            otransferdetail = CommonMethod.MapData(ToList.FirstOrDefault(), otransferdetail, null, "", false, false, true, false);
                            // Each line created gets an equal share of toQty, for example 9 / 3 =
                            // 3.
                            otransferdetail.TO_OTRANSFER_QTY = dToQty / FromList.Count;
                            // PACK_FACTOR is 1 when a shippingOrderId was given and 0 otherwise.
                            otransferdetail.PACK_FACTOR = shippingOrderId == null ? decimal.Zero : 1;
                            otransferdetail.OTRANSFER_STATUS_SC = 10;
                            otransferdetail.CREATED_BY = currUser.UserID;
                            otransferdetail.UPDATED_BY = currUser.UserID;
                            otransferdetails.Add(otransferdetail);
                            // The loop breaks once the allocation is used up, so later From lines
                            // get no detail.
                            if (dAllocateQty == decimal.Zero)
                                break;
                            detailindex++;
                        }
                    }
                    else if (FromList.Count == 1 && ToList.Count > 1)
                    {
                        foreach (var outdetail in ToList)
                        {
                            InvOtransferDetailEditDTO otransferdetail = new InvOtransferDetailEditDTO();
                            otransferdetail.OTRANSFER_ID = OTRANSFER_ID;
                            otransferdetail.LINE_ID = detailindex;
                            otransferdetail = CommonMethod.MapData(FromList.FirstOrDefault(), otransferdetail, null, "", false, false, true, false);
                            // Each To line first gets the floor of an equal share of the
                            // allocation.
                            otransferdetail.OTRANSFER_QTY = Math.Floor(dAllocateQty / ToList.Count);
                            otransferdetail = CommonMethod.MapData(outdetail, otransferdetail, null, "", false, false, true, false);
                            otransferdetail.TO_OTRANSFER_QTY = dToQty / ToList.Count;
                            otransferdetail.PACK_FACTOR = shippingOrderId == null ? decimal.Zero : 1;
                            otransferdetail.OTRANSFER_STATUS_SC = 10;
                            otransferdetail.CREATED_BY = currUser.UserID;
                            otransferdetail.UPDATED_BY = currUser.UserID;
                            otransferdetails.Add(otransferdetail);
                            // The remainder lost to flooring is added to the last line only, found
                            // by the list count reaching ToList.Count. Example: allocating 10 over
                            // 3 To lines gives 3, 3 and 4.
                            if (otransferdetails.Count == ToList.Count && dAllocateQty - otransferdetail.OTRANSFER_QTY * ToList.Count > decimal.Zero)
                            {
                                otransferdetail.OTRANSFER_QTY += dAllocateQty - otransferdetail.OTRANSFER_QTY * ToList.Count;
                            }
                            detailindex++;
                        }
                    }
                    else if (FromList.Count == 1 && ToList.Count == 1)
                    {
                        InvOtransferDetailEditDTO otransferdetail = new InvOtransferDetailEditDTO();
                        otransferdetail.OTRANSFER_ID = OTRANSFER_ID;
                        otransferdetail.LINE_ID = detailindex;
                        otransferdetail = CommonMethod.MapData(FromList.FirstOrDefault(), otransferdetail, null, "", false, false, true, false);
                        // In the one-to-one case, both full quantities go onto the single line
                        // unchanged.
                        otransferdetail.OTRANSFER_QTY = dAllocateQty;
                        otransferdetail = CommonMethod.MapData(ToList.FirstOrDefault(), otransferdetail, null, "", false, false, true, false);
                        otransferdetail.TO_OTRANSFER_QTY = dToQty;
                        otransferdetail.PACK_FACTOR = shippingOrderId == null ? decimal.Zero : 1;
                        otransferdetail.OTRANSFER_STATUS_SC = 10;
                        otransferdetail.CREATED_BY = currUser.UserID;
                        otransferdetail.UPDATED_BY = currUser.UserID;
                        otransferdetails.Add(otransferdetail);
                    }
                    // The detail save's results replace syncResults and are returned as the
                    // method's outcome.
                    syncResults = SaveInvOtransferInfo("", otransferdetails, unity, null, "Y");
                }
                else
                {
                    // flag is resolved as a resource key and appended to the generic save-failure
                    // message.
                    syncResults.Add(new SyncResult() { WH_ID = defaultWh == null ? string.Empty : defaultWh.WH_GID, DATA_ID = "", DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = string.Format(C.R("InvInfoService_000571") + C.R(flag)) });
                    return syncResults;
                }
            }
            catch (Exception ex)
            {
                // An exception anywhere in the try block, including after the header save, ends
                // here. Nothing already committed is rolled back by this method.
                LogEx.LogInfo(C.R("SaveInvOtransferAllocate:" + ex.JsonSerializer()));
                syncResults.Add(new SyncResult() { WH_ID = defaultWh == null ? string.Empty : defaultWh.WH_GID, DATA_ID = "", DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = string.Format(C.R("InvInfoService_000572"), ex.Message.ToString()) });
            }
            return syncResults;
        }
    }
}
