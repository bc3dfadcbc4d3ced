/*
 * Builds outbound waves from a wave template: turns the template's rotation rows into an ORDER BY
 * style fragment, checks whether a candidate set of shipping orders stays inside the template's
 * minimum and maximum limits, and runs the main wave build. ExecWaveBuild resolves a work context,
 * asks GroupOrder for the preview data as a dictionary of groups, then hands each group to
 * SaveWaveDatas through MultiTaskFactory and CommonMethod.ThreadExecLimit, collecting the
 * SyncResult items they produce. It reports back through the ref execcount, which it sets to the
 * sum of DATA_LINE_ID over successful results. LogList is passed along the chain and receives
 * progress and limit messages.
 */
using Autofac;
using FluentFTP;
using Microsoft.EntityFrameworkCore;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;
using SCM.Cloud;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.Outbound;
using SCM.Contract.WMS7.IService.Outbound.Params;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Dashboard;
using SCM.WMS7.DTO.Factory;
using SCM.WMS7.DTO.Factory.DataAccess.Base;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.General;
using SCM.WMS7.DTO.Query.Inbound;
using SCM.WMS7.DTO.Query.Outbound;
using SCM.WMS7.DTO.Query.Outbound.WavePick;
using SCM.WMS7.DTO.Query.RoleManage;
using SCM.WMS7.DTO.Query.Sequence;
using SCM.WMS7.DTO.RedisCache;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Outbound.WavePick;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using SCM.Contract.WMS7.IService.Outbound.OutboundQuery;
using Quantum.Framework.Infrastructure.Log;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundFunction : BaseService
    {
        #region WaveBuild

        /// <summary>
        /// 连接Wave生成的sql语句
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="waveRotationModelList"></param>
        /// <returns></returns>
        string RenWaveRotation<T>(List<wave_template_rotation> waveRotationModelList)
        {
            // A null or empty rotation list yields an empty string, so the caller gets no sort
            // fragment at all.
            if (waveRotationModelList == null || waveRotationModelList.Count == 0)
            {
                return "";
            }
            var orderSortFieldstr = string.Empty;
            // Every column is prefixed with the upper-cased name of the type argument T, so the
            // fragment only works where that name matches the table alias in the surrounding SQL.
            var tablename = typeof(T).Name.ToUpper();
            // Rows are ordered by LINE_ID so the sort priority follows line order. For example,
            // rows (LINE_ID 2, F2, M2) and (LINE_ID 1, F1, M1) with T named abc build "ABC.F1
            // M1,ABC.F2 M2,".
            foreach (var item in waveRotationModelList.OrderBy(o => o.LINE_ID).ToList())
            {
                orderSortFieldstr += string.Format("{0}.{1} {2},", tablename, item.WAVE_SORT_FIELD, item.SORT_MODE_SC);
            }
            // Cuts the string at its last comma, removing the trailing separator the loop leaves:
            // "ABC.F1 M1,ABC.F2 M2," becomes "ABC.F1 M1,ABC.F2 M2".
            if (!string.IsNullOrEmpty(orderSortFieldstr))
            {
                orderSortFieldstr = orderSortFieldstr.Substring(0, orderSortFieldstr.LastIndexOf(','));
            }
            return orderSortFieldstr;
        }
        /// <summary>
        /// 波次控制规则已达上限
        /// </summary>
        /// <param name="checkexecdatas"></param>
        /// <param name="wavetemplateModel"></param>
        /// <returns></returns>
        bool CheckWaveBuildWhere(List<WavePreViewDTO> checkexecdatas, wave_template wavetemplateModel, bool IsLog = false, List<string> LogList = null)
        {
            #region 订单数

            //订单数
            if (CommonMethod.GetDecValue(wavetemplateModel.WAVE_MIN_ORDERCOUNT) > 0 && checkexecdatas.Count < CommonMethod.GetDecValue(wavetemplateModel.WAVE_MIN_ORDERCOUNT))
            {
                // LogList is only written when IsLog is true, so a caller passing IsLog true must
                // also pass a non-null list. Each limit is active only when its template value
                // read through GetDecValue is above zero, so zero switches that limit off.
                // Example: WAVE_MIN_ORDERCOUNT 5 with 3 orders fails here and logs 3 plus the
                // joined order IDs.
                if (IsLog)
                    LogList.Add(string.Format(C.R("Outbound_000263") + ":<b style='color:red'>{0}</b>," + C.R("Outbound_000871") + ":{1}", checkexecdatas.Count.ToString(), string.Join(",", checkexecdatas.Select(s => s.SHIPPING_ORDER_ID).ToArray())));
                return false;
            }
            // Maximum checks use a strict greater-than, so a count exactly equal to the limit
            // passes.
            if (CommonMethod.GetDecValue(wavetemplateModel.WAVE_MAX_ORDERCOUNT) > 0 && checkexecdatas.Count > CommonMethod.GetDecValue(wavetemplateModel.WAVE_MAX_ORDERCOUNT))
            {
                if (IsLog)
                    LogList.Add(string.Format(C.R("Outbound_000264") + ":<b style='color:red'>{0}</b>," + C.R("Outbound_000871") + ":{1}", checkexecdatas.Count.ToString(), string.Join(",", checkexecdatas.Select(s => s.SHIPPING_ORDER_ID).ToArray())));
                return false;
            }

            #endregion

            #region 行数

            //行数
            if (CommonMethod.GetDecValue(wavetemplateModel.WAVE_MIN_LINECOUNT) > 0)
            {
                // Unlike the order count, which is the list size, line count is the sum of each
                // order's LINE_COUNT: orders with 2 and 3 lines give 5.
                if (checkexecdatas.Sum(s => s.LINE_COUNT) < CommonMethod.GetDecValue(wavetemplateModel.WAVE_MIN_LINECOUNT))
                {
                    if (IsLog)
                        LogList.Add(string.Format(C.R("Outbound_000265") + ":<b style='color:red'>{0}</b>," + C.R("Outbound_000871") + ":{1}", checkexecdatas.Sum(s => s.LINE_COUNT).ToString(), string.Join(",", checkexecdatas.Select(s => s.SHIPPING_ORDER_ID).ToArray())));
                    return false;
                }
            }
            // Checks run in a fixed order (orders, lines, SKUs, quantity, weight, volume) and
            // return at the first violation, so at most one message is logged per call.
            if (CommonMethod.GetDecValue(wavetemplateModel.WAVE_MAX_LINECOUNT) > 0)
            {
                if (checkexecdatas.Sum(s => s.LINE_COUNT) > CommonMethod.GetDecValue(wavetemplateModel.WAVE_MAX_LINECOUNT))
                {
                    if (IsLog)
                        LogList.Add(string.Format(C.R("Outbound_000266") + ":<b style='color:red'>{0}</b>," + C.R("Outbound_000871") + ":{1}", checkexecdatas.Sum(s => s.LINE_COUNT).ToString(), string.Join(",", checkexecdatas.Select(s => s.SHIPPING_ORDER_ID).ToArray())));
                    return false;
                }
            }

            #endregion

            #region SKU

            //SKU
            if (CommonMethod.GetDecValue(wavetemplateModel.WAVE_MIN_SKUCOUNT) > 0)
            {
                // SKU_COUNT is summed per order, so a SKU that appears in several orders is
                // counted once for each of them.
                if (checkexecdatas.Sum(s => s.SKU_COUNT) < CommonMethod.GetDecValue(wavetemplateModel.WAVE_MIN_SKUCOUNT))
                {
                    if (IsLog)
                        LogList.Add(string.Format(C.R("Outbound_000267") + ":<b style='color:red'>{0}</b>," + C.R("Outbound_000871") + ":{1}", checkexecdatas.Sum(s => s.SKU_COUNT).ToString(), string.Join(",", checkexecdatas.Select(s => s.SHIPPING_ORDER_ID).ToArray())));
                    return false;
                }
            }
            if (CommonMethod.GetDecValue(wavetemplateModel.WAVE_MAX_SKUCOUNT) > 0)
            {
                if (checkexecdatas.Sum(s => s.SKU_COUNT) > CommonMethod.GetDecValue(wavetemplateModel.WAVE_MAX_SKUCOUNT))
                {
                    if (IsLog)
                        LogList.Add(string.Format(C.R("Outbound_000268") + ":<b style='color:red'>{0}</b>," + C.R("Outbound_000871") + ":{1}", checkexecdatas.Sum(s => s.SKU_COUNT).ToString(), string.Join(",", checkexecdatas.Select(s => s.SHIPPING_ORDER_ID).ToArray())));
                    return false;
                }
            }

            #endregion

            #region 数量

            //数量
            if (CommonMethod.GetDecValue(wavetemplateModel.WAVE_MIN_QTY) > 0)
            {
                // Quantity is the sum of TOTAL_ORDER_QTY across all orders in the candidate set.
                if (checkexecdatas.Sum(s => s.TOTAL_ORDER_QTY) < CommonMethod.GetDecValue(wavetemplateModel.WAVE_MIN_QTY))
                {
                    if (IsLog)
                        LogList.Add(string.Format(C.R("Outbound_000269") + ":<b style='color:red'>{0}</b>," + C.R("Outbound_000871") + ":{1}", checkexecdatas.Sum(s => s.TOTAL_ORDER_QTY).ToString(), string.Join(",", checkexecdatas.Select(s => s.SHIPPING_ORDER_ID).ToArray())));
                    return false;
                }
            }

            if (CommonMethod.GetDecValue(wavetemplateModel.WAVE_MAX_QTY) > 0)
            {
                if (checkexecdatas.Sum(s => s.TOTAL_ORDER_QTY) > CommonMethod.GetDecValue(wavetemplateModel.WAVE_MAX_QTY))
                {
                    if (IsLog)
                        LogList.Add(string.Format(C.R("Outbound_000270") + ":<b style='color:red'>{0}</b>," + C.R("Outbound_000871") + ":{1}", checkexecdatas.Sum(s => s.TOTAL_ORDER_QTY).ToString(), string.Join(",", checkexecdatas.Select(s => s.SHIPPING_ORDER_ID).ToArray())));
                    return false;
                }
            }

            #endregion

            #region 重量

            //重量
            if (CommonMethod.GetDecValue(wavetemplateModel.WAVE_MIN_GROSS_WGT) > 0)
            {
                // Weight limits compare against the summed TOTAL_GROSS_WGT of the orders.
                if (checkexecdatas.Sum(s => s.TOTAL_GROSS_WGT) < CommonMethod.GetDecValue(wavetemplateModel.WAVE_MIN_GROSS_WGT))
                {
                    if (IsLog)
                        LogList.Add(string.Format(C.R("Outbound_000271") + ":<b style='color:red'>{0}</b>," + C.R("Outbound_000871") + ":{1}", checkexecdatas.Sum(s => s.TOTAL_GROSS_WGT).ToString(), string.Join(",", checkexecdatas.Select(s => s.SHIPPING_ORDER_ID).ToArray())));
                    return false;
                }
            }
            if (CommonMethod.GetDecValue(wavetemplateModel.WAVE_MAX_GROSS_WGT) > 0)
            {
                if (checkexecdatas.Sum(s => s.TOTAL_GROSS_WGT) > CommonMethod.GetDecValue(wavetemplateModel.WAVE_MAX_GROSS_WGT))
                {
                    if (IsLog)
                        LogList.Add(string.Format(C.R("Outbound_000272") + ":<b style='color:red'>{0}</b>," + C.R("Outbound_000871") + ":{1}", checkexecdatas.Sum(s => s.TOTAL_GROSS_WGT).ToString(), string.Join(",", checkexecdatas.Select(s => s.SHIPPING_ORDER_ID).ToArray())));
                    return false;
                }
            }

            #endregion

            #region 体积

            //体积
            if (CommonMethod.GetDecValue(wavetemplateModel.WAVE_MIN_VOLUME) > 0)
            {
                // Volume limits compare against the summed TOTAL_VOLUME of the orders.
                if (checkexecdatas.Sum(s => s.TOTAL_VOLUME) < CommonMethod.GetDecValue(wavetemplateModel.WAVE_MIN_VOLUME))
                {
                    if (IsLog)
                        LogList.Add(string.Format(C.R("Outbound_000273") + ":<b style='color:red'>{0}</b>," + C.R("Outbound_000871") + ":{1}", checkexecdatas.Sum(s => s.TOTAL_VOLUME).ToString(), string.Join(",", checkexecdatas.Select(s => s.SHIPPING_ORDER_ID).ToArray())));
                    return false;
                }
            }

            if (CommonMethod.GetDecValue(wavetemplateModel.WAVE_MAX_VOLUME) > 0)
            {
                if (checkexecdatas.Sum(s => s.TOTAL_VOLUME) > CommonMethod.GetDecValue(wavetemplateModel.WAVE_MAX_VOLUME))
                {
                    if (IsLog)
                        LogList.Add(string.Format(C.R("Outbound_000274") + ":<b style='color:red'>{0}</b>," + C.R("Outbound_000871") + ":{1}", checkexecdatas.Sum(s => s.TOTAL_VOLUME).ToString(), string.Join(",", checkexecdatas.Select(s => s.SHIPPING_ORDER_ID).ToArray())));
                    return false;
                }
            }

            #endregion

            // Reached only when every configured limit holds; an empty order list passes if no
            // minimum is configured.
            return true;
        }


        /// <summary>
        /// 执行Wave生成的主方法
        /// </summary>
        /// <param name="wavetemplateModel"></param>
        /// <param name="waveactionid"></param>
        /// <param name="execdatas"></param>
        /// <param name="execcount"></param>
        /// <param name="LogList"></param>
        /// <param name="logentity"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<SyncResult> ExecWaveBuild(wave_template wavetemplateModel, string waveactionid, List<WaveRenturn> execdatas, ref decimal execcount, List<string> LogList, wave_log logentity, WHConfigQueryDTO wh = null)
        {
            List<SyncResult> ret = new List<SyncResult>();

            // wh is passed by ref, so GroupOrder and SaveWaveDatas receive whatever value it holds
            // after this call.
            IWmsWorkContext unityContainer = UnityTool.GetUnityContainer(ref wh);

            //获取预览出来的数据,然后按门店分组
            Dictionary<string, List<WavePreViewDTO>> dir_grouplist = GroupOrder(unityContainer, wavetemplateModel, waveactionid, execdatas, LogList, wh);

            // With no groups the build stops and returns one failed result keyed by waveactionid;
            // in that case execcount is left unchanged.
            if (dir_grouplist.Count == 0)
            {
                ret.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = waveactionid,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("Outbound_000278")
                });
                return ret;
            }

            // Logs how many groups were formed before any of them is saved.
            CommonMethod.InsertLog(LogList, C.R("Outbound_000279"), false, new string[] { dir_grouplist.Count.ToString() });

            var fromdatas = new List<SaveWaveDelegate>();
            var condatas = new List<object>();
            var iasys = new List<IAsyncResult>();
            foreach (var dirItem in dir_grouplist)
            {
                var fromdata = new SaveWaveDelegate(SaveWaveDatas);
                // Each group is wrapped in its own single-entry dictionary, so each work item
                // handed to the runner carries exactly one group key and its orders.
                condatas.Add(new Dictionary<string, List<WavePreViewDTO>>(){
                    {dirItem.Key,dirItem.Value}
                });
                fromdatas.Add(fromdata);
            }

            // For each wrapped group, the lambda calls SaveWaveDatas with the shared template and
            // log entity. It reads the login user and session ID inside the lambda, on each call,
            // and passes them in explicitly.
            var models = MultiTaskFactory.GetResult<object, SyncResult>(CommonMethod.ThreadExecLimit<Dictionary<string, List<WavePreViewDTO>>>(condatas, false), (item, index) =>
            {
                return SaveWaveDatas(item, wavetemplateModel, logentity,
                                                 UserSession.UserContext.GetLoginUser(),
                                               UserSession.UserContext.GetUserSessionID(),
                                               wh);
            });
            // The returned results are appended after any earlier entries, so ret holds the
            // outcome of every work item.
            ret.AddRange(models);

            // Only results with IS_OK equal to "Y" count toward execcount; failed groups are still
            // returned in ret.
            var retsucc = ret.Where(w => w.IS_OK == "Y").ToList();
            // DATA_LINE_ID is parsed as a decimal and summed; two successful results with "4" and
            // "6" give execcount 10. A non-numeric value would make decimal.Parse throw.
            execcount = retsucc.Sum(s => decimal.Parse(s.DATA_LINE_ID));
            return ret;
        }
        #endregion

    }
}
