/*
 * Collects shipped serial history rows and QR label records, pushes them in batches to an HTTP
 * endpoint, and marks the pushed QR records. GetShipSerialHistory selects status-30 history rows
 * not yet marked "Y" in SSHD_UDF10, using a day window, optional owners and excluded order types,
 * and getSkuRuleList finds the serial-enabled SKU rules for those rows. GetSkutcQrList reads
 * unpushed W, V and RT QR records page by page through GetQRDatas. ExtSyncQrList posts each batch
 * through SendDataAsync, commits the caller's unit of work, and then sets FLAG to "Y" on the
 * matching QR rows through a separate container. Before logging, the token is masked and long
 * payloads are split into chunks.
 */
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.ExOperatorInterface;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Util;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Tools.CommonOperateAuthorization;
using SCM.WMS7.Service.Tools.OperateAuthorization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 说明: 基础信息服务类
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Returns only rules with IS_SERIAL "Y". Owner and SKU are each matched against their own
        /// list, so a rule matches when its owner appears on any history row and its SKU appears on
        /// any history row, even if no single row has both.
        /// </summary>
        private static List<skuruleDto> getSkuRuleList(CrudRepositoryBase repositoryWmsso, List<shipping_serial_detail_history> shserHistoryList)
        {
            // Distinct keeps the IN lists short. An empty history list gives empty lists, so no
            // rule matches.
            List<string> ownerid = shserHistoryList.Select(s => s.OWNER_ID).Distinct().ToList();
            List<string> skuid = shserHistoryList.Select(s => s.SKU_ID).Distinct().ToList();
            return repositoryWmsso.GetQueryableByQuery<sku_rule>(a => "Y" == a.IS_SERIAL && ownerid.Contains(a.OWNER_ID) && skuid.Contains(a.SKU_ID))
                                    .Select(p => new skuruleDto
                                    {
                                        OWNER_ID = p.OWNER_ID,
                                        SKU_ID = p.SKU_ID,
                                        IS_SERIAL = p.IS_SERIAL
                                    }).ToList();
        }


        /// <summary>
        /// 分批推送交货单箱号
        /// </summary>
        /// <param name="dicSkuqrs"></param>
        /// <param name="dicdataList"></param>
        /// <param name="dbconnQr"></param>
        /// <param name="_unitofWorkWms"></param>
        /// <param name="url"></param>
        /// <param name="token"></param>
        private void ExtSyncQrList(string token, Dictionary<string, List<sku_tc_qr>> dicSkuqrs, Dictionary<string, List<Dictionary<string, object>>> dicdataList, WHConfigQueryDTO dbconnQr, UnitOfWork<scmwmsContext> _unitofWorkWms, string url)
        {
            // Each key is one batch. When dicSkuqrs is not empty it is read with the same key
            // below, so it needs an entry for every batch key. A missing key throws after the push
            // and commit have already run, and the catch only logs it.
            foreach (var vl in dicdataList)
            {
                try
                {
                    LogEx.LogInfo($"推送数据:【{vl.Key}】");
                    var jsonStr = JsonConvert.SerializeObject(new
                    {
                        access_token = token,
                        datas = vl.Value
                    });
                    // This blocks until the post finishes and throws unless the response status is
                    // "00". A throw skips both the commit and the QR write-back for this batch.
                    SendDataAsync(jsonStr, url);
                    LogEx.LogInfo($"推送数据:【{vl.Key}】成功");
                    // The caller's pending changes are committed only after the endpoint has
                    // accepted this batch.
                    _unitofWorkWms.Commit(true);
                    LogEx.LogInfo($"更新同步标识成功");
                    if (dicSkuqrs.Count > 0)
                    {
                        // The QR rows are updated through their own child container and unit of
                        // work, with their own commit. A failure here does not undo the commit
                        // above.
                        using (var repositoryqr = UnityTool.GetCreateChildContainer(dbconnQr))
                        {
                            var _repositoryQr = repositoryqr.Resolve<CrudRepositoryBase>();
                            var _unitofWorkWmsQr = repositoryqr.Resolve<UnitOfWork<scmwmsContext>>();
                            var skuqrsList = dicSkuqrs[vl.Key];
                            var qrNumList = skuqrsList.Select(s => s.QR_NUMBER).Distinct().ToList();//需要回写的数据
                            var qrList = _repositoryQr.GetQueryableByQuery<sku_tc_qr>(x => qrNumList.Contains(x.QR_NUMBER)).ToList();
                            foreach (var qr in qrList)
                            {
                                // qrList was loaded from numbers taken from skuqrsList, so a
                                // matching input record is expected. Only the first match is used.
                                var qrtemp = skuqrsList.Where(s => s.QR_NUMBER == qr.QR_NUMBER).FirstOrDefault();
                                qr.FLAG = "Y";
                                // Of the input state, only "S" is copied back. Any other input
                                // state leaves the stored STATE as it is.
                                if (qrtemp.STATE == "S")
                                {
                                    qr.STATE = "S";//生产用于区分触发
                                }

                                _repositoryQr.Update<sku_tc_qr>(qr);
                            }
                            _unitofWorkWmsQr.Commit(true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The batch is logged and dropped, and the loop continues with the next key.
                    LogEx.LogInfo($"SendDataAsync.Exception:" + ex.Message.ToString() + " ");
                }
            }
        }

        /// <summary>
        /// 获取出货序列号历史表数据
        /// </summary>
        /// <param name="repositoryWms"></param>
        /// <param name="OwnerIds"></param>
        /// <param name="exOrderTypes"></param>
        /// <param name="whereexecDays"></param>
        /// <returns></returns>
        private List<shipping_serial_detail_history> GetShipSerialHistory(CrudRepositoryBase repositoryWms, string OwnerIds, string exOrderTypes, string whereexecDays)
        {
            List<serialdetailhistory> orderlist = new List<serialdetailhistory>();
            List<shipping_serial_detail_history> result_list = new List<shipping_serial_detail_history>();
            //默认保留15天 天数之前数据
            double exceDays = -15;
            if (!string.IsNullOrEmpty(whereexecDays))
            {
                int tempexceDays = 15;
                // If parsing fails, isright is false and the -15 default stays. For example "7"
                // gives exceDays -7, so only rows updated in the last seven days are counted.
                bool isright = int.TryParse(whereexecDays, out tempexceDays);
                if (isright == true)
                {
                    exceDays = tempexceDays * -1;//取负数

                }
            }

            DateTime wheredate = DateTime.Now.AddDays(exceDays);
            LogEx.LogInfo($"Get SSDH_ORDER_ID : 开始...");
            if (!string.IsNullOrEmpty(OwnerIds))
            {
                // Owner ids are split on commas only, without trimming, so "A, B" yields " B".
                var ownerids = OwnerIds.Split(",", StringSplitOptions.RemoveEmptyEntries).ToArray();
                // This phase collects only distinct order ids from recent, unmarked status-30
                // rows.
                orderlist = repositoryWms.GetQueryableByQuery<shipping_serial_detail_history>(a => a.UPDATED_DATE > wheredate && ownerids.Contains(a.OWNER_ID) && a.SHIPPING_SERIAL_STATUS == 30 && (string.IsNullOrEmpty(a.SSHD_UDF10) || a.SSHD_UDF10 != "Y"))
                   .Select(p => new serialdetailhistory
                   {
                       SHIPPING_ORDER_ID = p.SHIPPING_ORDER_ID,
                   }).Distinct().ToList();
            }
            else
            {
                orderlist = repositoryWms.GetQueryableByQuery<shipping_serial_detail_history>(a => a.UPDATED_DATE > wheredate && a.SHIPPING_SERIAL_STATUS == 30 && (string.IsNullOrEmpty(a.SSHD_UDF10) || a.SSHD_UDF10 != "Y"))
                   .Select(p => new serialdetailhistory
                   {
                       SHIPPING_ORDER_ID = p.SHIPPING_ORDER_ID
                   }).Distinct().ToList();
            }

            LogEx.LogInfo($"Get SSDH_ORDER_ID: 结束...");
            result_list = new List<shipping_serial_detail_history>();
            LogEx.LogInfo($"Get shipping_serial_detail_history : 开始...");
            if (orderlist != null && orderlist.Count > 0)
            {

                foreach (var item in orderlist)
                {
                    // One query runs per order id. It has no date or owner filter, so every
                    // unmarked status-30 row of a selected order is returned, including older
                    // ones.
                    var tempshderialdetailist = repositoryWms.GetQueryableByQuery<shipping_serial_detail_history>(s => s.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && s.SHIPPING_SERIAL_STATUS == 30 && (string.IsNullOrEmpty(s.SSHD_UDF10) || s.SSHD_UDF10 != "Y"))
                            .ToList();
                    result_list.AddRange(tempshderialdetailist);
                }
            }
            LogEx.LogInfo($"Get shipping_serial_detail_history: 结束...");
            // exOrderTypes lists order types to exclude. Rows whose order's ORDER_TYPE_SC is in
            // that list are removed.
            if (!string.IsNullOrEmpty(exOrderTypes))
            {
                LogEx.LogInfo($"Get shipping_order : 开始...");
                if (result_list != null && result_list.Count > 0)
                {
                    var typeids = exOrderTypes.Split(",", StringSplitOptions.RemoveEmptyEntries).ToArray();
                    var orderids = result_list.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();

                    List<shipping_order> chnelorderlist = repositoryWms.GetQueryableByQuery<shipping_order>(
                        a => orderids.Contains(a.SHIPPING_ORDER_ID) && typeids.Contains(a.ORDER_TYPE_SC))
                       .ToList();
                    if (chnelorderlist != null && chnelorderlist.Count > 0)
                    {
                        var whorderids = chnelorderlist.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                        // Example: with exOrderTypes "X", rows of any order whose ORDER_TYPE_SC is
                        // "X" are dropped, and all other rows are kept.
                        result_list = result_list.Where(q => !whorderids.Contains(q.SHIPPING_ORDER_ID)).ToList();
                    }
                }
                LogEx.LogInfo($"Get shipping_order: 结束...");
            }

            return result_list;
        }

        /// <summary>
        /// 获取贴膜/作废数据
        /// </summary>
        /// <param name="dbconnQr"></param>
        /// <param name="OwnerIds"></param>
        /// <returns></returns>
        private List<sku_tc_qr> GetSkutcQrList(WHConfigQueryDTO dbconnQr, string OwnerIds)
        {
            // W, V and RT are the posted, voided and returned states named in the log text below.
            // FLAG "N" limits the query to records not yet pushed.
            List<string> orderTypes = new List<string>() { "W", "V", "RT" };
            var param = new SearchParameters();
            param.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "STATE",
                Method = QueryMethod.IN,
                Value = orderTypes.ToArray()
            });
            param.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "FLAG",
                Method = QueryMethod.EQ,
                Value = "N"
            });
            List<sku_tc_qr> skuqrs = GetQRDatas(param, dbconnQr);
            if (skuqrs.Count > 0)
            {
                LogEx.LogInfo($"获取到W已贴,V作废,RT退货 -- 数据:{skuqrs.Count}");
            }
            else
            {
                LogEx.LogInfo($"获取到W已贴,V作废,RT退货 -- 数据: 0 行");
            }
            // The owner filter runs in memory after every page has been loaded.
            if (!string.IsNullOrEmpty(OwnerIds))
            {
                var ownerids = OwnerIds.Split(",", StringSplitOptions.RemoveEmptyEntries).ToArray();
                skuqrs = skuqrs.Where(s => ownerids.Contains(s.OWNER_ID)).ToList();
                LogEx.LogInfo($"获取到W已贴,V作废,RT退货 按货主{OwnerIds} 过滤后剩余: {skuqrs.Count} 行");
            }
            return skuqrs;
        }
        /// <summary>
        /// Reads all matching QR rows in pages of 1000 sorted by QR_NUMBER. It changes the PageInfo
        /// of the param it is given.
        /// </summary>
        private List<sku_tc_qr> GetQRDatas(SearchParameters param, WHConfigQueryDTO _qrWh)
        {


            var list = new List<sku_tc_qr>();
            using (var repositoryqr = UnityTool.GetCreateChildContainer(_qrWh))
            {
                var _repositoryQr = repositoryqr.Resolve<CrudRepositoryBase>();
                param.PageInfo.PageSize = 1000;
                param.PageInfo.CurrentPage = 1;
                param.PageInfo.SortField = "QR_NUMBER ASC";
                while (true)
                {
                    // .Result blocks the calling thread on the async page query.
                    var result = _repositoryQr.GetByPageAsync<sku_tc_qr>(param).Result;
                    if (result == null || !result.Any())
                    {
                        break;
                    }
                    list.AddRange(result);

                    // A short page is treated as the last page. Example: 2500 rows take three
                    // queries (1000, 1000, 500). Exactly 2000 rows take a third query that returns
                    // nothing.
                    if (result.Count() < 1000)
                    {
                        break;
                    }

                    param.PageInfo.CurrentPage++;
                }
                return list;
            }

        }


        /// <summary>
        /// 数据推送接口
        /// </summary>
        /// <param name="jsonStr"></param>
        private void SendDataAsync(string jsonStr, string Url)
        {
            LogEx.LogInfo($"PostUrl:" + Url);
            // The masked payload is logged on a separate scoped task, so the post does not wait
            // for logging.
            ScopedTask.Run((taskUnity) =>
            {
                LogPostData(MaskToken(jsonStr));
            });
            using HttpClient http = new HttpClient();
            // The value is in 100-nanosecond ticks, so 6,000,000,000 ticks is 600 seconds.
            http.Timeout = new TimeSpan(6000000000);

            var content = new StringContent(jsonStr, Encoding.UTF8, "application/json");
            var result = http.PostAsync(Url, content);
            // The HTTP status code is not checked. The body is read and parsed whatever the
            // response code.
            var resutlJson = result.Result.Content.ReadAsStringAsync().Result;
            var json = JsonConvert.DeserializeObject<JToken>(resutlJson);
            LogEx.LogInfo($"推送数据返回结果：{json}");
            // The endpoint reports success with a "status" field of "00". Any other value throws
            // with the raw response body, which the caller catches.
            if (json.Value<string>("status") != "00")
            {
                throw new Exception("发送数据失败:" + resutlJson);
            }
        }

        /// <summary>
        /// 日志中隐藏令牌
        /// </summary>
        /// <param name="jsonStr"></param>
        /// <returns></returns>
        private static string MaskToken(string jsonStr)
        {
            if (string.IsNullOrEmpty(jsonStr))
            {
                return jsonStr;
            }
            try
            {
                // Only a top-level "access_token" property is replaced. Input that is not a JSON
                // object, or is not valid JSON, is returned unchanged.
                if (JsonConvert.DeserializeObject<JToken>(jsonStr) is JObject obj && obj["access_token"] != null)
                {
                    obj["access_token"] = "***";
                    // The result is rewritten without indentation, so the logged text can differ
                    // in layout from what was sent.
                    return obj.ToString(Formatting.None);
                }
            }
            catch (JsonException)
            {
            }
            return jsonStr;
        }



        /// <summary>
        /// 分片日志
        /// </summary>
        /// <param name="logstr"></param>
        private void LogPostData(string logstr)
        {
            int start = 0;
            // Payloads longer than 5000 characters are split into numbered chunks of up to 5000
            // characters.
            int step = 5000;
            if (!string.IsNullOrEmpty(logstr) && logstr.Length > step)
            {
                // Example: 12000 characters gives logcount 3 and chunks of 5000, 5000 and 2000.
                // With exactly 10000 characters logcount is also 3, but the third pass breaks at
                // once, so only two lines are written, each labelled "PostData3".
                int logcount = logstr.Length / step + 1;
                for (int j = 0; j < logcount; j++)
                {
                    if (start >= logstr.Length) break;
                    if (logstr.Length > (start + step))
                    {
                        LogEx.LogInfo($"PostData{logcount}-->{j + 1}: {logstr.Substring(start, step)}");
                    }
                    else
                    {
                        LogEx.LogInfo($"PostData{logcount}-->{j + 1}: {logstr.Substring(start)}");
                    }
                    start = start + step;
                }
            }
            else
            {
                LogEx.LogInfo($"PostData:{logstr}");
            }
        }

        /// <summary>
        /// Returns the number of pages, rounded up, for the history list and never less than 1.
        /// Examples: 0 or 1000 rows give 1, 2000 give 2, and 2500 give 3 when pageSize is 1000.
        /// pageSize must be positive.
        /// </summary>
        public int GetPages2(List<shipping_serial_detail_history> obj, int pageSize)
        {
            int pages2 = obj.Count() / pageSize;
            if (obj.Count() <= pageSize)
            {
                return 1;
            }
            if (obj.Count() % pageSize == 0)
            {
                return pages2;
            }
            return pages2 + 1;
        }
        /// <summary>
        /// Works the same way as GetPages2, but for QR records.
        /// </summary>
        public int GetPages(List<sku_tc_qr> obj, int pageSize)
        {
            int pages = obj.Count() / pageSize;
            if (obj.Count() <= pageSize)
            {
                return 1;
            }
            if (obj.Count() % pageSize == 0)
            {
                return pages;
            }
            return pages + 1;
        }

        /// <summary>
        /// 过滤查询条件
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        private QueryModel FilterSearch<T>(QueryModel queryModel)
        {
            // Keeps only the conditions whose Field exactly matches a property name of T. It
            // returns null for null input or when no condition is kept.
            if (queryModel == null)
            {
                return null;
            }
            QueryModel result = new QueryModel();
            result.Items = new List<ConditionItem>();
            var datas = Quantum.FrameWorkCore.Reflection.ReflectionTool.GetPropertyInfosFromCache(typeof(T));
            // The loop walks backwards, so the kept conditions end up in reverse of their original
            // order.
            for (int i = queryModel.Items.Count - 1; i > -1; i--)
            {
                if (datas.FirstOrDefault(f => f.Name == queryModel.Items[i].Field) != null)
                {
                    result.Items.Add(queryModel.Items[i]);
                }
            }
            if (result.Items.Any())
            {
                return result;
            }
            else
            {
                return null;
            }
        }
    }
}
