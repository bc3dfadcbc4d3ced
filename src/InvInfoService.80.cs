/*
 * Creates one inventory transfer order from a batch of detail rows and saves it with its lines.
 * The header takes both owner IDs from the first row and status "10". It then fills mode, reason,
 * type and source from the first entry of the matching system-code dictionaries, or from fixed
 * defaults when a dictionary is null or empty. The header is saved with SaveInvOtransfer, and the
 * rows are then numbered and saved with SaveInvOtransferInfo. Every failure comes back to the
 * caller as a SyncResult with IS_OK "N" rather than as an exception.
 */
using Microsoft.AspNetCore.Mvc;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.IF;
using SCM.WMS7.DTO.OutputClass;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Save;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Bills;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Convert;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.QueryModel;
using Quantum.FrameWorkCore.Response;
using Quantum.FrameWorkCore.SqlHandler;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.IService;
using SCM.RoleManage.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.Contract.Common.IService;
using SCM.Contract.Cloud.IService;
using SCM.Contract.Mobile.IService;
using SCM.Contract.WebApi.IService;
using Quantum.FrameWorkCore.Cache;
using SCM.WMS7.Service.IService.IBasicData;
using SCM.WMS7.Service.IService.IWHInfo;
using SCM.WMS7.Service.IService.BasicData;
using SCM.WMS7.Service.IService.WHInfo;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WebWork;
using SCM.Contract.Log.IService;
using SCM.Contract.Log.Models;
using SCM.WMS7.Service.IService.ddw;
using SCM.WMS7.Service.IService.System;
using SCM.WMS7.DTO.Query.System;
using Newtonsoft.Json.Linq;
using MySqlConnector;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Service.IService.Fee;
using SCM.WMS7.Service.Tools.BigNumber;
using SCM.WMS7.DTO.Edit.System;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.Common.PutawayAllocate;
using SCM.WMS7.Service.Common.OutboundAllocate;
using SCM.WMS7.Service.Common.OutboundRelease;
using SCM.Contract.ConvertValue.IService;

using Dapper;
using Quantum.FrameWorkCore.Sql;
using SCM.WMS7.DTO.IO;
using SCM.WMS7.DTO.IO.Http;
using SCM.WMS7.DTO.IO.File;
using SCM.WMS7.DTO.IO.MQ;
using SCM.WMS7.DTO.Edit.Sync;
using SCM.Contract.WMS7;
using SCM.Contract.Configration;
using SCM.Contract.Configration.IService;
using SCM.Contract.Cloud.Models;
using SCM.Contract.WebApi.Models;

using SCM.WMS7.Service.Common.Flow;

using SCM.Contract.ConvertValue;
using SCM.Contract.Message.IService;
using SCM.Contract.TMS7.IService;
using SCM.WMS7.DTO.Edit.Task;
using SCM.WMS7.Service.Common.Inv;
using SCM.Contract.Cloud.Models.Config.Route;
using Quantum.FrameWorkCore.Extensions;
using SCM.WMS7.Service.Tools.Distributed;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {

        /// <summary>
        ///  保存微仓调拨单 及明细及策略  (调拨自动分配)
        /// </summary>
        public List<SyncResult> SaveInvOtransferAllocate(List<InvOtransferDetailEditDTO> invOtransferDetailList, WHConfigQueryDTO whInfo)
        {
            List<SyncResult> results = new List<SyncResult>();

            String userSessionID = UserContext.GetUserSessionID();
            var cache = CacheManager.GetCache();
            // The caller's reference is kept before the ref call below, which may replace whInfo.
            // This way every failure result reports the warehouse that was passed in.
            WHConfigQueryDTO whInfoTemp = whInfo;

            IWmsWorkContext context = UnityTool.GetUnityContainer(ref whInfo);
            DTO_LOGIN_USER_INFO loginUser = UserContext.GetLoginUser();
            try
            {
                InvOtransferEditDTO invOtransferInfo = new InvOtransferEditDTO();
                // An empty list gives null here, and the next line then throws. The catch block
                // turns that into a single failure result.
                InvOtransferDetailEditDTO invOtransferDetailTemp = invOtransferDetailList.FirstOrDefault();
                invOtransferInfo.OWNER_ID = invOtransferDetailTemp.OWNER_ID;
                invOtransferInfo.TO_OWNER_ID = invOtransferDetailTemp.TO_OWNER_ID;
                //调拨单状态10：新建
                invOtransferInfo.OTRANSFER_STATUS_SC = "10";

                // The pick goes by the dictionary's enumeration order, so the first pair returned
                // becomes the header's mode. The same pattern follows for reason, type and source,
                // each with its own fallback.
                Dictionary<string, string> oTransferArray = CommonMethod.GetSysCodeDictonary("OTransferMode", context);
                if (oTransferArray != null && oTransferArray.Count > 0)
                {
                    invOtransferInfo.OTRANSFER_MODE_SC = oTransferArray.FirstOrDefault().Key;
                }
                else
                {
                    //调拨模式
                    invOtransferInfo.OTRANSFER_MODE_SC = "Normal";
                }
                Dictionary<string, string> oTransferReasonArr = CommonMethod.GetSysCodeDictonary("OTransferReason", context);
                if (oTransferReasonArr != null && oTransferReasonArr.Count > 0)
                {
                    invOtransferInfo.OTRANSFER_REASON_SC = oTransferReasonArr.FirstOrDefault().Key;
                }
                else
                {
                    //调拨原因
                    invOtransferInfo.OTRANSFER_REASON_SC = "Normal";
                }
                Dictionary<string, string> oTransferTypeArr = CommonMethod.GetSysCodeDictonary("OTransferType", context);
                if (oTransferTypeArr != null && oTransferTypeArr.Count > 0)
                {
                    invOtransferInfo.OTRANSFER_TYPE_SC = oTransferTypeArr.FirstOrDefault().Key;
                }
                else
                {
                    //调拨类型
                    invOtransferInfo.OTRANSFER_TYPE_SC = "Normal";
                }
                Dictionary<string, string> oTransferFromArr = CommonMethod.GetSysCodeDictonary("TransferFrom", context);
                if (oTransferFromArr != null && oTransferFromArr.Count > 0)
                {
                    invOtransferInfo.ORDER_FROM_SC = oTransferFromArr.FirstOrDefault().Key;
                }
                else
                {
                    invOtransferInfo.ORDER_FROM_SC = "FromManual";
                }
                invOtransferInfo.IS_EDI_SYNC_FLG = "N";
                invOtransferInfo.CREATED_BY = loginUser.UserID;
                invOtransferInfo.UPDATED_BY = loginUser.UserID;

                // A null or empty return means the header saved. Any other text is treated as an
                // error key and stops the detail save.
                string returnMsg = SaveInvOtransfer(invOtransferInfo, whInfo, null, true);

                //无保存报错
                if (string.IsNullOrEmpty(returnMsg))
                {
                    // Lines are numbered in list order from 1, so three rows get LINE_ID 1, 2 and
                    // 3. Any LINE_ID already on a row is overwritten.
                    int lineId = 1;
                    foreach (var tmpEdit in invOtransferDetailList)
                    {
                        // Each row reads the header's OTRANSFER_ID only after the header save, so
                        // the ID must be set on invOtransferInfo by then. Rows also get status 10,
                        // held here as a number, while the header holds it as the string "10".
                        tmpEdit.OTRANSFER_ID = invOtransferInfo.OTRANSFER_ID;
                        tmpEdit.LINE_ID = lineId;
                        tmpEdit.OTRANSFER_STATUS_SC = 10;
                        
                        tmpEdit.CREATED_BY = loginUser.UserID;
                        tmpEdit.UPDATED_BY = loginUser.UserID;
                        
                        lineId++;
                    }


                    // The detail save's result list replaces the empty list, and the method
                    // returns it as is.
                    results = SaveInvOtransferInfo("", invOtransferDetailList, context, null, "Y", null, true);
                }
                else
                {
                    // This case produces a single result with empty DATA_ID and DATA_LINE_ID,
                    // because no line was saved. The message joins a localized prefix with the
                    // localized text of the returned error.
                    results.Add(new SyncResult()
                    {
                        WH_ID = whInfoTemp != null ? whInfoTemp.WH_GID : string.Empty,
                        DATA_ID = "",
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = string.Format(C.R("InvInfoService_000571") + C.R(returnMsg))
                    });
                    // Returning here skips the detail save entirely when the header did not save.
                    return results;
                }

            }
            catch (Exception ex)
            {
                // Any exception from building the header, saving it or saving the lines lands
                // here. It is reported as one failure result carrying the exception message.
                results.Add(new SyncResult()
                {
                    WH_ID = whInfoTemp != null ? whInfoTemp.WH_GID : string.Empty,
                    DATA_ID = "",
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = string.Format(C.R("InvInfoService_000572"), ex.Message.ToString())
                });
            }

            // On success this holds whatever the detail save returned. After an exception it holds
            // the single failure entry.
            return results;
        }
    }


}
