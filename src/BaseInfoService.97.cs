/*
 * Copies warehouse base data for a set of owners into one or more warehouses. Owner ids are split
 * into batches for each warehouse, MultiTaskFactory runs SaveWhCopyData on each batch, and the
 * resulting SyncResult rows are folded into one localized summary string. objList and listPara are
 * filled in step, so a batch's index also locates its warehouse config. The four-parameter
 * overload reads the warehouse model from the session and forwards to the overload that takes it.
 */
using AutoMapper;
using Dapper;
using Microsoft.AspNetCore.Http;
using MySqlConnector;
using Quantum.Applications.Model;
using Quantum.Contract.Configration.Service.Models;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseTools.Common;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.DTO;
using Quantum.FrameWorkCore.KeyGeneration;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUtilityTools;
using SCM.BaseInfo.DTO;
using SCM.Common.DTO.Enum;
using SCM.Contract.Common;
using SCM.Contract.Common.RequestModels;
using SCM.Contract.Common.ResponseModels;
using SCM.Contract.Configration;
using SCM.Contract.ConvertValue.ServiceModels;
using SCM.Contract.ConvertValue.ServiceModels.Enum;
using SCM.Contract.ConvertValue.ServiceModels.Model;
using SCM.Contract.Log.DTO;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.Enum;
using SCM.Contract.WMS7.Enum.OrderEnum;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Page;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.Model;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 拷贝仓库基础数据
        /// <summary>
        /// 拷贝仓库基础数据
        /// </summary>
        public string SaveWhCopyInfo(string  ownerids, string whids)
        {
            var al = new List<SyncResult>();
            try
            {

                var objList = new List<List<object>>();
                var listPara = new List<WHConfigQueryDTO>();

                // Empty segments are dropped, so "a,,b" yields two ids; owner ids become objects
                // to match the batch element type.
                var ownerIdList = ownerids.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList<object>();
                var wHGidList = whids.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
                 
                    foreach (var whGid in wHGidList)
                {
                    var whConKeyQuery = CommonMethod.GetWHConfigByWHGID(whGid);
                    // The batch size stays 1 unless owners outnumber the warehouse's thread count;
                    // then it is the integer quotient, e.g. 10 owners and 3 threads give p = 3 and
                    // batches of 3, 3, 3 and 1.
                    var p = 1;

                    if (ownerIdList.Count > CacheMethod.GetWhThreadCount(whGid, false))
                        p = ownerIdList.Count / CacheMethod.GetWhThreadCount(whGid, false);

                    var i = 0;

                    while (true)
                    {
                        // Slicing stops at the first empty slice, so the last batch may be shorter
                        // than p.
                        var objls = ownerIdList.Skip(i * p).Take(p).ToList();
                        if (objls.Count == 0)
                            break;
                        objList.Add(objls);
                        // This config is added at the same index as its batch, and the task lambda
                        // relies on that pairing.
                        listPara.Add(whConKeyQuery);
                        i++;
                    }
                }

                // The warehouse model is resolved once here and shared by every batch.
                var whModel = CommonMethod.GetConvertWhModel(CommonHelper.GetWarehouseFromSession());

                al.AddRange(MultiTaskFactory.GetResult(objList, (data, index) => {

                    // index is the batch's position in objList, so it selects that batch's
                    // warehouse config from listPara.
                    return SaveWhCopyData(data, whModel, listPara[index], UserContext.GetLoginUser(), UserContext.GetUserSessionID());
                }, null)); 
                 

            }
            catch (Exception ex)
            {
                // An empty DATA_LINE_ID marks a general failure, which the summary reports apart
                // from per-row results.
                al.Add(new SyncResult { WH_ID = "", DATA_ID="", DATA_LINE_ID="",
                    IS_OK = "N", ERROR_MSG = string.Format(C.R("BaseInfoService_000127"), ex.Message)
                });
            }

            // seList holds row-level failures and seList2 holds general failures. The first count
            // in the message excludes the general ones, and both sets of messages are appended to
            // it.
            var seList = al.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID != "").ToList();
            var seList2 = al.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID == "").ToList();

            if (seList.Count > 0)
                 return string.Format(C.R("BaseInfoService_000125")
                     , al.Count - seList2.Count, al.Where(w => w.IS_OK == "Y"&& w.DATA_LINE_ID !="").ToList().Count, seList.Count, string.Join(";",seList.Select(s=>s.ERROR_MSG).ToArray()) 
                     + string.Join(";",seList2.Select(s=>s.ERROR_MSG).ToArray()));
            else if (seList2.Count > 0)
                return string.Join(";", seList2.Select(s => s.ERROR_MSG).ToArray());

            // An empty string means no failure rows were returned.
            return "";

        }

        /// <summary>
        /// 得到
        /// </summary>
        public List<SyncResult> SaveWhCopyData(List<object> obj, WHConfigQueryDTO WhConfigDto, Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // The warehouse model is taken from the current session before the call is forwarded.
            return SaveWhCopyData(obj, CommonMethod.GetConvertWhModel(CommonHelper.GetWarehouseFromSession()), WhConfigDto, loginUser, userssid);
        }

        #endregion
    }
}
