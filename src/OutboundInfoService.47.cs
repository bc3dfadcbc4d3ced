/*
 * Records pick-and-ship results one picked row at a time and keeps per-LPN BOM set counts
 * (lpn_bom) in step with them. SaveShippingInfo first loads the shipping order lines and BOM
 * details for all picked rows in one short-lived container. It then opens a fresh container and a
 * read-committed transaction for each row, passes the row to OutboundFunction.ExecuteShippingInfo,
 * and lowers lpn_bom set counts through the first UpdateShippingBomInfo overload when the picked
 * SKU is the BOM's main component. A failing row is rolled back and reported while later rows
 * still run. The second overload works the other way: it adds set counts back from shipping
 * history rows and inserts lpn_bom rows tagged "CancelShipping" for LPNs that have none.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.Common.Models;
using SCM.WMS7.DTO.Filed;
using SCM.WMS7.DTO.Inbound.ExcelTemplet;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Outbound.ExcelTemplet;
using SCM.WMS7.DTO.Pagination;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.QueryCondition;
using SCM.WMS7.ExcelFunction;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.SqlContext;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Function.Common;
using SCM.WMS7.Service.Function.Inbound;
using SCM.WMS7.Service.Function.Packing;
using SCM.WMS7.Service.Function.StringMapping;
using SCM.WMS7.Service.Function.Query;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Report;
using SCM.WMS7.Service.Tools;
using Microsoft.EntityFrameworkCore;
using AutoMapper;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.WebApp;
using SCM.WMS7.Common.FrameRelevant;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Frame;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.Service.Function.Information;
using SCM.WMS7.Service.Requisition;
using SCM.WMS7.SqlFunction;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography.X509Certificates;
using AutoMapper.Execution;
using Quantum.FrameWorkCore.EFEx;
using Microsoft.AspNetCore.Http;
using Quantum.FrameWorkCore.CurrntResource;
using SCM.WMS7.Common.PublicConfigModels;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Other.HandOverOrder;
using System.Collections.Concurrent;
using SCM.WMS7.Common;
using SCM.WMS7.DTO.Inbound.StorageTask;
using SCM.WMS7.DTO.Query.Inbound;
using SCM.WMS7.Service.Function.PointManage;

using SCM.WMS7.DTO.Outbound.RPSOrder;
using Microsoft.Extensions.Logging;
using SCM.WMS7.Service.Function.Outbound;
using SCM.WMS7.Service.Function.VAS;
using StackExchange.Redis;
using Microsoft.Extensions.Primitives;
using Org.BouncyCastle.Asn1.X509;
using StackExchange.Redis.KeyspaceIsolation;
using Dapper;
using System.Data.Common;
using MySqlConnector;
using SCM.WMS7.DTO.Outbound;
using NPOI.SS.Formula.Functions;
using ServiceStack;
using Microsoft.AspNetCore.Hosting;
using Quantum.FrameWorkCore.Log;
using RestSharp;
using HttpClient = System.Net.Http.HttpClient;
using SCM.WMS7.Common.Enum;
using NPOI.Util;
using Org.BouncyCastle.Utilities;
using NPOI.Util;
using SkiaSharp;
using OfficeOpenXml.ConditionalFormatting.Contracts;
using SCM.WMS7.Service.Function;
using Remotion.Linq.Clauses;
using SCM.TMS7.Model;
using SCM.WMS7.Service.Function.SemiFGOut;
using SCM.WMS7.Service.Function.BiddingCode;
using Kdn.Samples.Common.LogistictsService;
using SCM.WMS7.Common.Enum;
using SCM.WMS7.Common.EnumUtility;
using SCM.Contract.HandOver;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 出库信息服务
    /// </summary>
    public partial class OutboundInfoService : BaseService, IService.IOutboundInfoService
    {
        #region 拣货发运

        /// <summary>
        /// 保存发运单信息（拣货发运）
        /// </summary>
        public List<SyncResult> SaveShippingInfo(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh = null, object condition = null)
        {
            List<SyncResult> rp = new List<SyncResult>();
            // The caller's login and session id are registered before any container is created.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);

            // obj must be a List<shipping_pick_detail>; any other type yields null here and the
            // Select calls below throw.
            var pickeds = obj as List<shipping_pick_detail>;

            var bomDatas = new List<bom_detail>();
            var allcoateDatas = new List<shipping_order_detail>();
            // wh is passed by ref, so later containers get whatever value this call leaves in it.
            using (var service = Tools.UnityTool.GetCreateChildContainer(ref wh))
            {
                var repo = WorkContextExtensions.Resolve<CrudRepositoryBase>(service);
                var ids = pickeds.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                var lineIds = pickeds.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
                // Order ids and line ids are matched separately, so extra lines can load: picks on
                // A/1 and B/2 also fetch A/2 and B/1. The First lookup below matches both keys, so
                // the extra lines are never used.
                allcoateDatas = repo.GetByQueryAsync<shipping_order_detail>(q => ids.Contains(q.SHIPPING_ORDER_ID) && lineIds.Contains(q.LINE_ID)).Result.ToList();
                // Only order lines that carry a BOM_SKU lead to BOM detail loads.
                var bomIds = allcoateDatas.Where(w => !string.IsNullOrWhiteSpace(w.BOM_SKU)).Select(s => s.BOM_SKU).Distinct().ToList();
                bomDatas = repo.GetByQueryAsync<bom_detail>(q => bomIds.Contains(q.BOM_ID)).Result.ToList();
            }
            foreach (var item in pickeds)
            {
                // Each pick gets its own container and transaction, so a failed row does not undo
                // rows already committed.
                using (var service = Tools.UnityTool.GetCreateChildContainer(ref wh))
                {

                    var unity = (IWmsWorkContext)service.WorkContext;
                    var repo = WorkContextCoreResloveExtensions.Resolve<WMSUnitOfWork>(unity);
                    var outboundFun = WorkContextCoreResloveExtensions.Resolve<OutboundFunction>(unity);
                    var repo1 = Quantum.Framework.WorkContextCoreResloveExtensions.Resolve<CrudRepositoryBase>(unity);
                    using (var tran = repo.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                    {
                        try
                        {
                            // condition is cast with as; anything other than a ShippingCondition
                            // is passed on as null.
                            var res = outboundFun.ExecuteShippingInfo(unity, repo, item, loginUser.UserID, wh,condition as ShippingCondition);

                            //经过产品组讨论后做以下修改：不需要考虑修改的拆解及传WCS的情况
                            var detialData = allcoateDatas.First(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && f.LINE_ID == item.ORDER_LINE_ID);
                            // The BOM update runs only when the line's BOM has a detail flagged
                            // "Y" as main component whose component SKU is the picked SKU. If the
                            // First above finds no loaded line, it throws and the row lands in the
                            // catch as a failure.
                            if (bomDatas.Any(a => a.BOM_ID == detialData.BOM_SKU && a.IS_MAIN_CONPONENT == "Y" && a.COMPONENT_SKU_ID == item.SKU_ID))
                            {
                                //更新BOM信息
                                UpdateShippingBomInfo(detialData, bomDatas, false, new List<shipping_pick_detail>() { item },repo1);
                            }

                            // The unit of work is saved inside the open transaction before the
                            // transaction commits, and the result is added only after both
                            // succeed.
                            repo.Commit();
                            tran.Commit();
                            rp.Add(res);
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                // Pending changes are discarded before the rollback. Any error
                                // during this cleanup is only logged at debug level, so the
                                // original exception still reaches the result row.
                                repo.Reset();
                                tran.Rollback();
                            }
                            catch (Exception ex2)
                            {
                                LogEx.LogDebug(ex2.Message);
                            }
                            // The failure message joins the order id, the line id, a localized
                            // resource text and the exception message.
                            rp.Add(new SyncResult() { WH_ID = item.WH_ID, DATA_ID = item.SHIPPING_ORDER_ID, DATA_LINE_ID = item.ORDER_LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = string.Format("{0},{1}," + C.R("OutboundInfoService_000081") + ":{2}", item.SHIPPING_ORDER_ID, item.ORDER_LINE_ID.ToString(), ex.Message) });
                            // Business exceptions go only into the result; any other exception is
                            // also logged in full as serialized JSON.
                            if (!(ex is BusinessException))
                            {
                                LogEx.LogInfo("SaveShippingInfo-" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex));
                            }

                        }
                    }
                }
            }
            // Holds one SyncResult per picked row, in input order, for successes and failures
            // alike.
            return rp;
        }

        /// <summary>
        /// 更新shipping_bom_detail信息 -是否正向发运
        /// </summary>
        /// <param name="detail"></param>
        /// <param name="bomDetails"></param>
        /// <param name="IsForward"></param>
        private void UpdateShippingBomInfo(shipping_order_detail detail, List<bom_detail> bomDetails, bool IsForward, List<shipping_pick_detail> nowAllcoateDetails,CrudRepositoryBase repo)
        {
            // Lines without a BOM, or whose SKU is not the BOM's main component, leave lpn_bom
            // untouched.
            if (string.IsNullOrWhiteSpace(detail.BOM_SKU))
            {
                return;
            }

            if (!bomDetails.Any(a => a.BOM_ID == detail.BOM_SKU && a.IS_MAIN_CONPONENT == "Y" && a.COMPONENT_SKU_ID == detail.SKU_ID))
            {
                return;
            }
            // The guard above ensures this lookup finds a row, even though it does not check the
            // main-component flag again.
            var mainBomDetail = bomDetails.First(f => f.BOM_ID == detail.BOM_SKU && f.COMPONENT_SKU_ID == detail.SKU_ID);
            // Picked quantities are summed per LPN, and rows whose LPN is empty are skipped. For
            // example, picks of 4 and 6 on LPN L1 give L1 → 10.
            var lpnQtyDic = nowAllcoateDetails.Where(w => !w.LPN_ID.CheckIsNull()).GroupBy(g => g.LPN_ID)
                .ToDictionary(k => k.Key, v => v.Sum(s => s.PICKED_QTY));
            var lpnIds = lpnQtyDic.Keys.ToList();
            var lpnBoms = repo.GetByQueryAsync<lpn_bom>(q => lpnIds.Contains(q.LPN_ID) && q.BOM_ID == detail.BOM_SKU, true, false).Result.ToList();
            foreach (var item in lpnBoms)
            {
                // The number of sets equals the picked quantity divided by the main component's
                // BOM_QTY. With 10 picked and a BOM_QTY of 5, each count drops by 2.
                var chageSetData = lpnQtyDic[item.LPN_ID] / mainBomDetail.BOM_QTY;
                item.PICKED_SET_QTY -= chageSetData;
                // Both counts are clamped at zero, so picking more than was recorded never leaves
                // a negative count.
                if (item.PICKED_SET_QTY < 0)
                {
                    item.PICKED_SET_QTY = 0;
                }
                item.COMPLETE_SET_QTY -= chageSetData;
                if (item.COMPLETE_SET_QTY < 0)
                {
                    item.COMPLETE_SET_QTY = 0;
                }
            }
            // Once any loaded row reaches zero on both counts, every loaded lpn_bom row for this
            // BOM is deleted, not only the rows at zero.
            if (lpnBoms.Any(a => a.COMPLETE_SET_QTY == 0 && a.PICKED_SET_QTY == 0))
            {
                //删除
                lpnBoms.ForEach(a => { repo.Delete(a); });
            }
        }

        /// <summary>
        /// 更新shipping_bom_detail信息（重定向而用） -是否正向发运
        /// </summary>
        /// <param name="detail"></param>
        /// <param name="bomDetails"></param>
        /// <param name="IsForward"></param>
        private void UpdateShippingBomInfo(shipping_order_detail detail, List<bom> bomDatas, List<bom_detail> bomDetails, bool IsForward, List<shipping_detail_history> nowShippingDetails, CrudRepositoryBase repo)
        {
            // Uses the same guards as the pick overload: no BOM, or no matching main-component
            // detail, means nothing changes.
            if (string.IsNullOrWhiteSpace(detail.BOM_SKU))
            {
                return;
            }

            if (!bomDetails.Any(a => a.BOM_ID == detail.BOM_SKU && a.IS_MAIN_CONPONENT == "Y" && a.COMPONENT_SKU_ID == detail.SKU_ID))
            {
                return;
            }
            var mainBomDetail = bomDetails.First(f => f.BOM_ID == detail.BOM_SKU && f.COMPONENT_SKU_ID == detail.SKU_ID);
            // Shipped quantities from the history rows are summed per LPN, and rows with an empty
            // LPN are skipped.
            var lpnQtyDic = nowShippingDetails.Where(w => !w.LPN_ID.CheckIsNull()).GroupBy(g => g.LPN_ID)
                .ToDictionary(k => k.Key, v => v.Sum(s => s.SHIPPED_QTY));
            var lpnIds = lpnQtyDic.Keys.ToList();
            var lpnBoms = repo.GetByQueryAsync<lpn_bom>(q => lpnIds.Contains(q.LPN_ID) && q.BOM_ID == detail.BOM_SKU, true, false).Result.ToList();
            foreach (var item in lpnBoms)
            {
                // The sets are added back to both counts. For example, 10 shipped with a BOM_QTY
                // of 5 adds 2 to each.
                var chageSetData = lpnQtyDic[item.LPN_ID] / mainBomDetail.BOM_QTY;
                item.COMPLETE_SET_QTY += chageSetData;
                item.PICKED_SET_QTY += chageSetData;
                // Removing each matched LPN leaves lpnIds holding only the LPNs that have no
                // lpn_bom row for this BOM.
                lpnIds.Remove(item.LPN_ID);
            }
            // Each LPN still in the list gets a new lpn_bom row created in one batch insert.
            if (lpnIds.Any())
            {
                // bomDatas must contain the line's BOM header, or this First throws.
                var bomData = bomDatas.First(f => f.BOM_ID == detail.BOM_SKU);
                //新增
                repo.BatchInsert(lpnIds.Select(s =>
                {
                    // The starting counts use the same division as the update path above, and both
                    // completed and picked sets begin at that value.
                    var chageSetData = lpnQtyDic[s] / mainBomDetail.BOM_QTY;
                    var item = new lpn_bom()
                    {
                        LPN_ID = s,
                        BOM_ID = detail.BOM_SKU,
                        OWNER_ID = detail.OWNER_ID,
                        BOM_NAME = bomData.BOM_NAME,
                        COMPLETE_SET_QTY = chageSetData,
                        PICKED_SET_QTY = chageSetData,
                        COMPLETE_SET_STATUS = 30,
                        ASSEMBLY_PART_NAME = bomData.ASSEMBLY_PART_NAME,
                        LPN_BOM_UDF10="CancelShipping"
                    };
                    // The new row is filled through the service's own Unity, not through the repo
                    // that was passed in, before it is handed to the batch insert.
                    CommonMethod.AutoFillModelData(item, Unity,true,true);
                    return item;
                }).ToArray());
            }

        }
        #endregion
    }
}
