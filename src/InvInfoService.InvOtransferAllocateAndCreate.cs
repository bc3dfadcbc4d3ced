/*
 * Turns outbound transfer data into a saved transfer header plus its detail lines, reporting
 * success or failure as SyncResult objects with IS_OK "Y" or "N" instead of throwing. Both methods
 * resolve a per-warehouse container through UnityTool.GetUnityContainer, save the header with
 * SaveInvOtransfer, and pass the details to SaveInvOtransferInfo only after the header save
 * returns no message. SaveInvOtransferAllocate builds a new header from allocation lines.
 * CreateInvOtransfer saves an edited document and, when the stored header is still New, deletes
 * its details and reinserts the submitted list.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Info;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.QDTO;
using SCM.WMS7.DTO.QueryDTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Transactions;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        #region 集货分配

        /// <summary>
        /// 集货分配保存
        /// </summary>
        /// <param name="invOtransferDetailList"></param>
        /// <returns></returns>
        public List<SyncResult> SaveInvOtransferAllocate(List<InvOtransferDetailEditDTO> invOtransferDetailList, WHConfigQueryDTO whInfo)
        {
            List<SyncResult> syncResult = new List<SyncResult>();
            UserContext.GetUserSessionID();
            Quantum.FrameWorkCore.Cache.CacheManager.GetCache();
            // Keeps the caller's warehouse object, because GetUnityContainer takes whInfo by ref;
            // error results report WH_GID from this original value.
            var w1 = whInfo;
            var unityContainer = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref whInfo);
            var userInfo = UserContext.GetLoginUser();
            try
            {
                // 创建集货调拨单
                InvOtransferEditDTO invOtransferEdit = new InvOtransferEditDTO();
                // Owner and target owner come only from the first line, so every line is treated
                // as belonging to that pair. An empty list makes this null, the next line throws,
                // and the catch block returns a single failed result.
                var invOtransferDetail = invOtransferDetailList.FirstOrDefault();
                invOtransferEdit.OWNER_ID = invOtransferDetail.OWNER_ID;
                invOtransferEdit.TO_OWNER_ID = invOtransferDetail.TO_OWNER_ID;
                invOtransferEdit.OTRANSFER_STATUS_SC = "10";
                // For the mode, reason, type and source codes, the first key of the system code
                // dictionary is used, or a fixed fallback when the dictionary is null or empty.
                // For example, an empty OTransferMode dictionary gives "Normal".
                var dicTransferMode = CommonMethod.GetSysCodeDictonary("OTransferMode", unityContainer, null);
                if (dicTransferMode != null && dicTransferMode.Count > 0)
                {
                    invOtransferEdit.OTRANSFER_MODE_SC = dicTransferMode.FirstOrDefault().Key;
                }
                else
                {
                    invOtransferEdit.OTRANSFER_MODE_SC = "Normal";
                }
                var dicTransferReason = CommonMethod.GetSysCodeDictonary("OTransferReason", unityContainer, null);
                if (dicTransferReason != null && dicTransferReason.Count > 0)
                {
                    invOtransferEdit.OTRANSFER_REASON_SC = dicTransferReason.FirstOrDefault().Key;
                }
                else
                {
                    invOtransferEdit.OTRANSFER_REASON_SC = "Normal";
                }
                var dicTransferType = CommonMethod.GetSysCodeDictonary("OTransferType", unityContainer, null);
                if (dicTransferType != null && dicTransferType.Count > 0)
                {
                    invOtransferEdit.OTRANSFER_TYPE_SC = dicTransferType.FirstOrDefault().Key;
                }
                else
                {
                    invOtransferEdit.OTRANSFER_TYPE_SC = "Normal";
                }
                var dicOrderFrom = CommonMethod.GetSysCodeDictonary("TransferFrom", unityContainer, null);
                if (dicOrderFrom != null && dicOrderFrom.Count > 0)
                {
                    invOtransferEdit.ORDER_FROM_SC = dicOrderFrom.FirstOrDefault().Key;
                }
                else
                {
                    invOtransferEdit.ORDER_FROM_SC = "FromManual";
                }
                invOtransferEdit.IS_EDI_SYNC_FLG = "N";

                invOtransferEdit.CREATED_BY = userInfo.UserID;// 创建
                invOtransferEdit.UPDATED_BY = userInfo.UserID;
                // 保存调拨单
                string message = this.SaveInvOtransfer(invOtransferEdit, whInfo, null, true);
                if (string.IsNullOrEmpty(message))
                {
                    var pDetailLineId = 1;
                    foreach (var invOtransferDetailEditDTO in invOtransferDetailList)
                    {
                        invOtransferDetailEditDTO.OTRANSFER_ID = invOtransferEdit.OTRANSFER_ID;
                        invOtransferDetailEditDTO.LINE_ID = pDetailLineId;
                        invOtransferDetailEditDTO.OTRANSFER_STATUS_SC = 10;
                        invOtransferDetailEditDTO.CREATED_BY = userInfo.UserID;// 创建
                        invOtransferDetailEditDTO.UPDATED_BY = userInfo.UserID;
                        pDetailLineId++;
                    }
                    // 保存调拨单明细
                    syncResult = this.SaveInvOtransferInfo("", invOtransferDetailList, unityContainer, null, "Y", null, true);
                }
                else
                {
                    syncResult.Add(new SyncResult()
                    {
                        WH_ID = w1 != null? w1.WH_GID:string.Empty,
                        DATA_ID = string.Empty,
                        DATA_LINE_ID = string.Empty,
                        IS_OK = "N",
                        ERROR_MSG = string.Format(R("InvInfoService_000571") + R(message))
                    });
                    // Returns straight away with one failed entry whose DATA_ID and DATA_LINE_ID
                    // are empty, because no header was created.
                    return syncResult;
                }
            }
            catch (Exception ex)
            {
                syncResult.Add(new SyncResult()
                {
                    WH_ID = w1 != null? w1.WH_GID:string.Empty,
                    DATA_ID = string.Empty,
                    DATA_LINE_ID = string.Empty,
                    IS_OK = "N",
                    ERROR_MSG = string.Format(R("InvInfoService_000572"), ex.Message.ToString())
                });
            }
            return syncResult;
        }

        /// <summary>
        /// Saves an edited transfer and its full detail list. isAllocation is treated as "Y" only
        /// for exactly "Y", and any other value, including null, becomes "N".
        /// </summary>
        public SyncResult CreateInvOtransfer(InvOtransferEditDTO data, string isAllocation, WHConfigQueryDTO whInfo)
        {

            SyncResult resultInfo = new SyncResult()
            {
                IS_OK = "Y"
            };

            var unityContainer = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref whInfo);
            var unitOfWork = unityContainer.Resolve<UnitOfWork<scmwmsContext>>();
            var crudService = unityContainer.Resolve<CrudRepositoryBase>();
            try
            {
                var invOtransferHander = new Implement.InvOtransferHandler(unityContainer);

                // The stored header is loaded before SaveInvOtransfer runs, so the status check
                // further down sees the state from before this save. A transfer that does not
                // exist yet gives null and skips the delete.
                inv_otransfer invOtransfer = crudService.GetByID<inv_otransfer>(new object[] { data.OTRANSFER_ID });
                data.IS_EDI_SYNC_FLG = "N";

                // This is the same list object as data.detailList, not a copy. Changes made
                // through it below also show on data.
                var existLineIds = data.detailList; //每次提交都会重新提交全部调拨明细
                int lineId;
                // AssembleInvOtransfer fills the header and returns in lineId the starting point
                // that is later passed to AssembleInvOtransferDetails.
                invOtransferHander.AssembleInvOtransfer(data, out lineId);
                var message = this.SaveInvOtransfer(data, whInfo, null, true);
                if (!string.IsNullOrEmpty(message))
                {
                    resultInfo.ERROR_MSG = string.Format(R("InvInfoService_000571") + R(message));
                    resultInfo.IS_OK = "N";
                    return resultInfo;
                }

                if (invOtransfer != null && invOtransfer.OTRANSFER_STATUS_SC == InvOtransferStatus.New)
                {
                    //如果调拨单 状态是New 则先删除头下明细，再重新插入
                    crudService.BatchDelete<inv_otransfer_detail>(x => x.OTRANSFER_ID == data.OTRANSFER_ID);
                    // The delete is committed on its own before the lines are saved again. A later
                    // failure in the detail save therefore leaves the header with no details.
                    unitOfWork.Commit(true);
                    // With the old rows gone, lineId is reset to 0 and every submitted LINE_ID is
                    // cleared. AssembleInvOtransferDetails then receives the lines as unnumbered,
                    // starting from 0.
                    lineId = 0;
                    existLineIds.ForEach(x =>
                    {
                        x.LINE_ID = decimal.Zero;
                    });
                }

                resultInfo.DATA_ID = data.OTRANSFER_ID;
                existLineIds.ForEach(x =>
                {
                    x.OTRANSFER_ID = data.OTRANSFER_ID;
                });
                invOtransferHander.AssembleInvOtransferDetails(lineId, existLineIds);
                // An empty detail list after assembly counts as success, and DATA_ID is already
                // set to the header ID.
                if (!existLineIds.Any())
                {
                    return resultInfo;
                }

                isAllocation = "Y".Equals(isAllocation) ? "Y" : "N";
                var syncResults = SaveInvOtransferInfo("", existLineIds, unityContainer, null, isAllocation, null, true);
                if (syncResults != null)
                {
                    // Every failed detail message is joined with ";" into one error. For example,
                    // two failures "A" and "B" give "A;B" after the WMSController_000308 prefix. A
                    // null result list is treated as success.
                    if (syncResults.Any(x => "N".Equals(x.IS_OK)))
                    {
                        var msg = string.Join(";", syncResults.Where(x => "N".Equals(x.IS_OK)).Select(s => s.ERROR_MSG).ToArray());
                        resultInfo.ERROR_MSG = string.Format(R("WMSController_000308") + R(msg));
                        resultInfo.IS_OK = "N";
                        return resultInfo;
                    }
                }

                return resultInfo;
            }
            catch (BusinessException bex)
            {
                // Business exceptions carry a message key that R resolves directly. Any other
                // exception is wrapped in the InvInfoService_000572 format.
                resultInfo.ERROR_MSG = R(bex.Message);
                resultInfo.IS_OK = "N";
                return resultInfo;
            }
            catch (Exception ex)
            {
                resultInfo.ERROR_MSG = string.Format(R("InvInfoService_000572"), ex.Message);
                resultInfo.IS_OK = "N";
                return resultInfo;
            }
        }

        #endregion
    }
}
