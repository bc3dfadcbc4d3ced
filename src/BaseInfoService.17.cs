/*
 * Groups incoming sync records by warehouse and hands each warehouse's share to a sync delegate
 * chosen by record type, then returns the collected SyncResult list as JSON. SyncData reads each
 * record's WH_ID by reflection, while SyncDeleteData takes the warehouse ids from the last string
 * of each row. Both split the ids on ';', so one record can go to several warehouses. The chunks
 * run through MultiTaskFactory, paired with the matching warehouse config. BatchSyncData instead
 * pages through one list in sequence with a batch delegate, and FilterHoldInvByQueryModel applies
 * the Query member as a dynamic filter.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Config;
using Quantum.FrameWorkCore.DataExAccessor.Helper;
using Quantum.FrameWorkCore.DataExAccessor.Interfaces;
using Quantum.FrameWorkCore.EFContext.Helper;
using Quantum.FrameWorkCore.EFContext.Interfaces;
using Quantum.FrameWorkCore.EFEx.Attributes;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework.Core;
using SCM.WMS7.Common;
using Microsoft.AspNetCore.Http;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Framework;
using SCM.WMS7.Common.Constant;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        public string SyncData(List<object> objList)
        {
            List<SyncResult> ret = new List<SyncResult>();
            if (objList != null && objList.Count > 0)
            {
                var userInfo = UserContext.GetLoginUser();

                SearchParameters Parame = new SearchParameters();
                Parame.PageInfo.PageSize = 9999;
                ConditionItem ci_0 = new ConditionItem()
                {
                    Field = "IS_ACTIVE",
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                    Value = "Y"
                };
                Parame.QueryModel.Items.Add(ci_0);
                ConditionItem ci_1 = new ConditionItem()
                {
                    Field = "TTID",
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                    Value = userInfo.TTID
                };
                Parame.QueryModel.Items.Add(ci_1);

                List<WHConfigQueryDTO> whConfigDtos = CommonMethod.GetWhconfigs();
                CommonMethod.CheckExtRight(userInfo);

                Dictionary<string, List<Object>> dicObj = new Dictionary<string, List<object>>();
                if (objList != null && objList.Count > 0)
                {
                    foreach (Object obj in objList)
                    {

                        // The property is looked up on the first element's type for every record,
                        // so the list is expected to hold records of a single type.
                        PropertyInfo propertyInfo = objList[0].GetType().GetProperties().Where(w => w.Name == "WH_ID").FirstOrDefault();
                        if (propertyInfo != null)
                        {
                            string? val = propertyInfo.GetValue(obj, null)?.ToString();
                            // A null WH_ID becomes "", which splits into one empty entry that the
                            // check below skips, so records without a warehouse are dropped. For
                            // example, "A;B" files the same record under both A and B.
                            List<string> vals = (val ?? "").Split(';').ToList();
                            foreach (string str in vals)
                            {
                                if (str != null && str != "")
                                {
                                    if (dicObj.ContainsKey(str))
                                    {
                                        dicObj[str].Add(obj);
                                    }
                                    else
                                    {
                                        dicObj.Add(str, new List<Object> { obj });
                                    }
                                }
                            }
                        }
                    }
                }

                foreach (KeyValuePair<string, List<Object>> item in dicObj)
                {
                    int threadNum = 1;
                    // With 250 records and a per-warehouse count of 100, threadNum is 250 / 100 =
                    // 2. When the record count does not exceed that count, threadNum stays 1.
                    if (item.Value.Count > CacheMethod.GetWhThreadCount(item.Key))
                    {
                        threadNum = item.Value.Count / CacheMethod.GetWhThreadCount(item.Key);
                    }
                    // This is null when no loaded config has this WH_GID, and the null is passed
                    // on to the delegate as is.
                    WHConfigQueryDTO? WhConfigDto = whConfigDtos.Where(w => w.WH_GID == (item.Key)).FirstOrDefault();
                    List<object> tempList = new List<object>();

                    BatchProcess<Object> batch = new BatchProcess<Object>(null, item.Value.Count);
                    batch.Reset(item.Value);
                    batch.DivideEqually(threadNum);
                    // Collects the successive pieces produced by DivideEqually until the batch
                    // reports it is done. Each piece becomes one entry of tempList.
                    while (!batch.IsProcessEnd)
                    {
                        tempList.Add(batch.GetProcessData());
                    }

                    List<object> syncDatas = CommonMethod.ThreadExecLimit<Object>(tempList, true, 0);
                    // The delegate is picked once per warehouse from the runtime type name of the
                    // first record in that group.
                    SyncDelegate dele = GetDelegate(item.Value[0].GetType().ToString());
                    List<SyncResult> torets = MultiTaskFactory.GetResult(syncDatas, (object k, int index) =>
                    {
                        // Each task gets one piece cast back to List<object>, and the login user
                        // and session id are read inside the task.
                        return dele.Invoke(k as List<Object>, WhConfigDto, UserContext.GetLoginUser(), UserContext.GetUserSessionID());
                    });
                    ret.AddRange(torets);
                }
            }

            return JsonConvert.JsonSerializer(ret);
        }

        public List<SyncResult> BatchSyncData(List<object> data, WHConfigQueryDTO whConfigDto)
        {
            LogEx.LogInfo(string.Format(C.R("BaseInfoService_000133"), data.Count));
            List<SyncResult> ret = new List<SyncResult>();

            int threadCou = CommonMethod.GetSubModuleThreadsCount(unity, "BatchSyncData", 500);

            if (data != null && data.Count > 0)
            {
                int len = 0;
                BatchSyncDelegate delegateBatchSyn = GetBatchSynDelegate(data[0].GetType().ToString());
                // A type with no batch delegate yields an empty result without processing
                // anything.
                if (delegateBatchSyn == null)
                {
                    return ret;
                }
                while (true)
                {
                    // Pages of threadCou items are taken in order. With 1200 items and a page of
                    // 500, the pages are 500, 500 and 200.
                    List<Object> tempData = data.Skip(threadCou * len).Take(threadCou).ToList();
                    if (tempData.Count == 0)
                    {
                        break;
                    }

                    ret.AddRange(delegateBatchSyn.Invoke(tempData, whConfigDto, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), true));

                    // A short page means the end has been reached, so the loop stops without
                    // making one more empty Skip/Take pass.
                    if (tempData.Count < threadCou)
                    {
                        break;
                    }
                    len++;
                }
            }

            LogEx.LogInfo(C.R("BaseInfoService_000134"));
            return ret;
        }

        /// <summary>
        /// 数据同步删除
        /// </summary>
        /// <param name="TypeStr"></param>
        /// <param name="objList"></param>
        /// <returns></returns>
        public string SyncDeleteData(string TypeStr, List<List<string>> objList)
        {
            List<SyncResult> ret = new List<SyncResult>();
            if (objList != null && objList.Count > 0)
            {
                var whConfigDtos = CommonMethod.GetWhconfigs();

                Dictionary<string, List<Object>> dicObj = new Dictionary<string, List<object>>();
                if (objList != null && objList.Count > 0)
                {
                    foreach (List<string> obj in objList)
                    {

                        // The last string of each row holds the ';'-separated warehouse ids, and
                        // empty ids are discarded.
                        List<string> vals = obj[obj.Count - 1].Split(';').Where(w => w != "").ToList();

                        // Removes the warehouse-id string from the caller's row in place, so only
                        // the remaining values are passed to the delete delegate.
                        obj.RemoveAt(obj.Count - 1);

                        foreach (string str in vals)
                        {
                            if (dicObj.ContainsKey(str))
                            {
                                // Each warehouse receives its own array snapshot of the row, taken
                                // after the id string was removed.
                                dicObj[str].Add(obj.ToArray());
                            }
                            else
                            {
                                dicObj.Add(str, new List<Object> { obj.ToArray() });
                            }
                        }
                    }
                }

                List<List<Object>> allTaskDatas = new List<List<Object>>();
                List<WHConfigQueryDTO> listPara = new List<WHConfigQueryDTO>();
                foreach (KeyValuePair<string, List<Object>> item in dicObj)
                {
                    int len = 0;
                    while (true)
                    {
                        // Rows are cut into chunks of 10 per warehouse. For example, 23 rows give
                        // chunks of 10, 10 and 3, and the fourth pass finds nothing and breaks.
                        List<Object> tempData = item.Value.Skip(len * 10).Take(10).ToList();
                        if (tempData.Count == 0)
                        {
                            break;
                        }
                        allTaskDatas.Add(tempData);
                        WHConfigQueryDTO whConfigDto = whConfigDtos.Where(w => w.WH_GID == (item.Key)).FirstOrDefault();
                        // listPara is filled in step with allTaskDatas, so the same index pairs
                        // each chunk with its warehouse config, which may be null.
                        listPara.Add(whConfigDto);
                        len++;
                    }
                }


                ret = MultiTaskFactory.GetResult(allTaskDatas, (item, index) =>
                {
                    // The DELETE delegate for TypeStr is looked up inside each task, and
                    // listPara[index] supplies the config belonging to that chunk.
                    return GetDelegate(TypeStr, "DELETE").Invoke(item, listPara[index], UserContext.GetLoginUser(), UserContext.GetUserSessionID());
                });
            }

            return JsonConvert.JsonSerializer(ret);
        }

        private List<vinventory> FilterHoldInvByQueryModel(List<vinventory> invs)
        {
            // The list is wrapped as IQueryable so that the dynamic-search Where extension can
            // apply the Query conditions. The filtered rows are then materialised again.
            invs = invs.AsQueryable().Where(Query, "").ToList();
            return invs;
        }
    }
}
