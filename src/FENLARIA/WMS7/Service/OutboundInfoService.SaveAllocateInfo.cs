/*
 * Allocates stock for a batch of shipping order lines, one line and pick group at a time, each in
 * its own child scope and database transaction, and adds a success or failure result per group to
 * the returned list. Kit, order view, kit LPN and stock-up data are loaded once in a separate
 * scope and then matched per line in memory. Picks made for a kit's main component are kept in a
 * list that later component lines of the same order and kit reuse, with quantities scaled by the
 * kit ratios. When summary order ids are given, one summary processor from the request context is
 * shared by all lines: its other details are skipped, it is recalculated after a summary detail is
 * allocated and reset when one fails. Wave template rules are written into instance fields before
 * each allocation and handed to the allocation function.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.Service.Outbound;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using System.Data;
using FENLARIA.Resource;
using System.Data.Common;
using FENLARIA.WMS7.Model.Models;
using FENLARIA.WMS7.DTO.Other;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using System.Linq.Expressions;
using FENLARIA.WMS7.DTO.Enum;
using FENLARIA.WMS7.DTO.Out;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.AutoMapper;
using Quantum.FrameWorkCore.DataBase.TableAnalysis.Common.Enumerate;
using FENLARIA.WMS7.DTO.Show;
using Newtonsoft.Json;
using FENLARIA.Contract.ConvertValue;
using System.Dynamic;
using Quantum.FrameWorkCore.UserSession;
using FENLARIA.WMS7.DTO;
using FENLARIA.WMS7.Service.Common;
using FENLARIA.WMS7.Service.Common.NoSql;
using FENLARIA.WMS7.Service.NoSqlQuery;
using Quantum.Framework.Cloud.Job;
using FENLARIA.WMS7.Service.Tools;
using FENLARIA.WMS7.DTO.Message;
using FENLARIA.WMS7.Service.Authority;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserContext;
using Quantum.Framework.ConvertValue;
using FENLARIA.WMS7.Service.Common.EFEx;
using FENLARIA.WMS7.Service.Outbound;
using FENLARIA.WMS7.Service.Common.Processor;
using Microsoft.AspNetCore.Http;
using Quantum.FrameWorkCore.WebUI;
using FENLARIA.WMS7.Service.Common.Processor.DataDefaultRule;
using FENLARIA.WMS7.Service.Common.NoSql.Query;
using FENLARIA.WMS7.Service.Common.NoSql.Getter;
using FENLARIA.RoleManage.DTO;
using FENLARIA.WMS7.Service.Common.NoSql.Cache;
using Quantum.Framework.Cloud.ClusterQueue;
using FENLARIA.WMS7.Service.Common.NoSql.Base;
using FENLARIA.WMS7.Service.Common.Processor.Base;
using FENLARIA.WMS7.Service.Common.NoSql.DataModel;
using FENLARIA.WMS7.Service.Common.NoSql.Invalidater;
using FENLARIA.WMS7.Service.Common.NoSql.Prewarm;
using FENLARIA.WMS7.DTO.In;
using FENLARIA.WMS7.Service.Common.NoSql.Cache.CacheQueryBase;
using Quantum.Framework.Core;
using Quantum.Framework;
using Quantum.Framework.Extension;
using Quantum.Framework.Infrastructure;
using Microsoft.EntityFrameworkCore;
using FENLARIA.WMS7.Service.Common.EFEx.NoSqlService;
using FENLARIA.Contract.Message;

namespace FENLARIA.WMS7.Service
{
    /// <summary>
    /// 自动分配和手动分配共用处理逻辑
    /// </summary>
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// These fields are instance state, not per-call: the wave flag and the two rule ids are
        /// read for every line, and the rule ids are overwritten only when a line's order has a
        /// wave template, so a line without one keeps whatever an earlier line left.
        /// </summary>
        private bool isWave;
        private string AssignAllocateRuleId;
        private string rotationRuleId;
        private string waveIsWholeCancelAllocate;

        /// <summary>
        /// 保存分配结果信息
        /// </summary>
        /// <param name="obj">订单信息obj</param>
        /// <param name="summaryOrderIds">波次外层传递进来的</param>
        /// <returns></returns>
        public List<SyncResult> SaveAllocateInfo(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, List<string> summaryOrderIds, WHConfigQueryDTO wh = null)
        {
            List<SyncResult> lstResult = new List<SyncResult>();
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            var models = obj as List<shipping_order_detail>;

            AllocateSkuSummaryByOrderProcessor allocateSummaryProcessor = null;
            if (summaryOrderIds != null)
            {
                // The summary processor comes from the request's own context, not a child scope,
                // so one instance spans every line of this call. It is initialised only with the
                // details of the summary orders.
                var requestContext = QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();
                allocateSummaryProcessor =
                    requestContext.Resolve<AllocateSkuSummaryByOrderProcessor>();
                var crudRepo = requestContext.Resolve<CrudRepositoryBase>();


                // The summary processor is given only those details whose order id is in the
                // summary list.
                allocateSummaryProcessor.Init(crudRepo, models.Where(n => summaryOrderIds.Contains(n.SHIPPING_ORDER_ID)).ToArray(), null);
            }


            //变量初始化
            List<bom_detail> lstBomData;
            List<v_shipping_detail_list> lstOrderDetail;
            List<lpn_bom> lstLpnBom;
            List<shipping_stockup_detail> lstStockUpData;
            // wh is passed by reference and the same variable is reused for each later child scope
            // and for the failure log task.
            using (var childScope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var crudRepo = childScope.Resolve<CrudRepositoryBase>();
                // Only non-blank kit ids are queried; lines with no kit never match a kit row
                // later.
                var bomIsd = models.Where(w => !string.IsNullOrWhiteSpace(w.BOM_SKU)).Select(s => s.BOM_SKU).Distinct().ToList();

                lstBomData = crudRepo.GetByQueryAsync<bom_detail>(q => bomIsd.Contains(q.BOM_ID)).Result;

                // Kit LPN rows whose complete-set status is Uniform are excluded here, before they
                // reach the per-line check.
                lstLpnBom = crudRepo.GetByQuery<lpn_bom>(q => bomIsd.Contains(q.BOM_ID) && q.COMPLETE_SET_STATUS != CompleteSetStatus.Uniform);

                var ids = models.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                var lineIds = models.Select(s => s.LINE_ID).Distinct().ToList();
                // Order ids and line ids are filtered independently, which can return rows for
                // other order/line pairs; the exact pair is picked out per line below.
                lstOrderDetail = crudRepo.GetByQueryAsync<v_shipping_detail_list>(q => ids.Contains(q.SHIPPING_ORDER_ID) && lineIds.Contains(q.LINE_ID)).Result;

                // Stock-up rows for every line of the orders are loaded together and filtered to
                // the current order and line when passed to the check.
                lstStockUpData = (crudRepo.GetByQueryAsync<shipping_stockup_detail>(q => ids.Contains(q.SHIPPING_ORDER_ID)).Result);
            }


            LogEx.LogInfo(C.R("自动分配:多线程(开始处理订单明细)"));

            List<shipping_pick_detail> lstOutsideShippingPickDetail = new List<shipping_pick_detail>();
            foreach (var item in models)
            {
                bom_detail mainBomData = null;
                // Details the summary processor marks as other details get no allocation and no
                // entry in the result list.
                if (allocateSummaryProcessor == null || !allocateSummaryProcessor.IsSummaryOtherDetail(item))
                {
                    var isBom = !string.IsNullOrWhiteSpace(item.BOM_SKU);
                    mainBomData = lstBomData.FirstOrDefault(a => a.BOM_ID == item.BOM_SKU && a.IS_MAIN_CONPONENT == "Y");
                    var isMain = mainBomData != null && mainBomData.COMPONENT_SKU_ID == item.SKU_ID;

                    // The view must hold a row for this exact order and line; First throws
                    // otherwise, and the throw is outside the per-group try, so it ends the whole
                    // call.
                    var orderDetail = lstOrderDetail.First(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && f.LINE_ID == item.LINE_ID);
                    var lstShippingPickDetail = new List<shipping_pick_detail>();
                    if (isBom && mainBomData != null)
                    {
                        // For a kit line, the picks already made for the main component of the
                        // same order and kit are reused, so this component follows the same LPN,
                        // case and location. This only works if the main component's line is
                        // processed earlier in models; otherwise, or when it is not in models at
                        // all, the list is empty and the line's own remaining quantity is used.
                        var mainOrderDetail = models.FirstOrDefault(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && f.BOM_SKU == item.BOM_SKU && f.SKU_ID == mainBomData.COMPONENT_SKU_ID);
                        lstShippingPickDetail = lstOutsideShippingPickDetail.Where(w => mainOrderDetail != null && w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == mainOrderDetail.LINE_ID).ToList();
                    }

                    IEnumerable<IGrouping<fz<string, string, string>, shipping_pick_detail>> picks;
                    List<shipping_pick_detail> lstD = new List<shipping_pick_detail>();
                    // The default is one pick group built from the line's own LPN, case and
                    // location, so the loop below runs at least once per line.
                    lstD.Add(new shipping_pick_detail() { LPN_ID = item.LPN_ID, CASE_ID = item.CASE_ID, LOC = item.LOC, ALLOCATED_QTY = CommonMethod.GetDecReduce(item.ORDER_QTY, item.ALLOCATED_QTY, item.PICKED_QTY, item.SHIPPED_QTY) });
                    picks = lstD.GroupBy(g => new fz<string, string, string>(g.LPN_ID, g.CASE_ID, g.LOC));

                    if (lstShippingPickDetail.Any())
                    {
                        // When picks of the main component exist they replace the default, so the
                        // component is allocated once per LPN, case and location group of the main
                        // component.
                        picks = lstShippingPickDetail.GroupBy(g => new fz<string, string, string>(g.LPN_ID, g.CASE_ID, g.LOC));
                    }

                    foreach (var l in picks)
                    {
                        // Null allocated quantities count as zero in the sum.
                        decimal qty = l.Sum(s => s.ALLOCATED_QTY) ?? 0;

                        //波次分配历史：套装的，要根据波次分配规则，决定是否分配完一个商品，自动包装成一个套装, 非子商品的话，做QTY处理
                        if (isBom && lstBomData.Any())
                        {
                            //子母商品，取子商品的数量，按比例折算成父商品的数量

                            if (!isMain && lstShippingPickDetail.Any())
                            {
                                var bomData = lstBomData.First(a => a.BOM_ID == item.BOM_SKU && a.COMPONENT_SKU_ID == item.SKU_ID);
                                // The main component's picked quantity is turned into kits and
                                // back into this component's units. Example: 6 main units, main
                                // BOM_QTY 2, this component's BOM_QTY 3 gives 6 / 2 * 3 = 9.
                                // mainBomData is non-null here because main picks are only
                                // collected when it was found.
                                qty = qty / mainBomData.BOM_QTY * bomData.BOM_QTY;
                            }

                            try
                            {
                                #region 逻辑处理
                                // qty is passed by reference, so the check may change the quantity
                                // handed to the allocation below; the first pick of the group is
                                // given as its reference.
                                Resolve<SCM.WMS7.Service.OutboundInfoService>().CheckMathCaseAllocate(item, orderDetail, lstBomData, lstLpnBom, models, l.First(), lstStockUpData.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == item.LINE_ID).ToList(), ref qty);
                                #endregion
                            }
                            catch (Exception ex)
                            {
                                lstResult.Add(new SyncResult()
                                {
                                    WH_ID = item.WH_ID,
                                    DATA_ID = item.SHIPPING_ORDER_ID,
                                    DATA_LINE_ID = item.LINE_ID.ToString(),
                                    IS_OK = "N",
                                    ERROR_MSG = string.Format("{0},{1},{2}:{3}", item.SHIPPING_ORDER_ID, item.LINE_ID.ToString(), C.R("OutboundInfoService_000081"), ex.Message.ToString())
                                });
                                // A failed check records a failure and skips only this group; no
                                // transaction is opened and no business log task is queued for it.
                                continue;
                            }
                        }

                        //标识是否需要去触发下一个波次
                        bool isNext = false;
                        // Filled by the allocation for this group and written by the background
                        // log task after the scope closes, whether the allocation succeeded or
                        // not.
                        Dictionary<string, List<string>> dicLogBusinessList = new Dictionary<string, List<string>>();
                        ///每一条新的线程,在里面有一个事务, 如果自动分配的代码里面, 本身就又处理事务, 可能会在嵌套事务中出现问题. 
                        LogEx.LogInfo(C.R("自动分配:多线程-单条明细开始执行"));
                        using (var childScope = UnityTool.GetCreateChildContainer(ref wh))
                        {
                            // Each group gets its own child scope, unit of work and transaction,
                            // so a failing group rolls back alone and groups already committed
                            // stay committed.
                            var childUnity = childScope.WorkContext as IWmsWorkContext;

                            var childUnitOfWork = childUnity.Resolve<WMSUnitOfWork>();

                            UnitOfWorkWrap<scmwmsContext> unitOfWorkOther = null;
                            AllocateSkuSummaryByOrderProcessor allocateSummaryProcessorOther = null;
                            var childRequest = childUnity.Resolve<CrudRepositoryBase>();
                            // Only summary details get the second unit of work and a processor
                            // bound to this scope's repository; for other lines both stay null
                            // when passed to the allocation.
                            if (allocateSummaryProcessor != null && allocateSummaryProcessor.IsSummaryDetail(item))
                            {
                                unitOfWorkOther = childUnity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                                allocateSummaryProcessorOther = childUnity.Resolve<AllocateSkuSummaryByOrderProcessor>();
                                allocateSummaryProcessorOther.InitByOtherDBContent(allocateSummaryProcessor, childRequest, item);
                            }




                            var unitOfWork = childUnity.Resolve<UnitOfWorkWrap<scmwmsContext>>();

                            var outboundFunction = childUnity.Resolve<OutboundFunction>();
                            var businessId = item.SHIPPING_ORDER_ID + "-" + item.LINE_ID.ToString();
                            LogEx.LogInfo(C.R("自动分配:多线程-单条明细" + businessId + "开始事务"));
                            using (var tran = childUnitOfWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                            {
                                try
                                {
                                    var whConfig = childUnity.Resolve<WHConfigQueryDTO>();
                                    // The commit block is paired with ResetCommit after allocation
                                    // and summary recalculation; an exception in between skips it
                                    // and goes to the rollback path.
                                    unitOfWork.ProhibitCommit();
                                    //波次分配历史：获取波次对应的模板分配规则,先取这个逻辑；波次无作业进出的话
                                    SetWaveTemplateRule(childUnity, item.SHIPPING_ORDER_ID);

                                    outboundFunction.SetIsWaveOperator(this.isWave);

                                    // The rule ids come from the instance fields just refreshed
                                    // for this order, or from an earlier line when this order has
                                    // no wave template.
                                    outboundFunction.AssignAllocateRuleId = this.AssignAllocateRuleId;
                                    outboundFunction.SetRotationRuleId(this.rotationRuleId);
                                    LogEx.LogInfo(C.R("自动分配:多线程-单条明细" + businessId + "分配开始"));
                                    List<shipping_pick_detail> lstPickDetail = null;
                                    // The quantity allocated is qty as computed and possibly
                                    // changed above; the picks created are returned through
                                    // lstPickDetail.
                                    outboundFunction.ExecuteAllocateInfo(childUnity, childUnitOfWork, dicLogBusinessList, item, loginUser.UserID,
                                        whConfig.WH_DATABASE_TYPE, out lstPickDetail, unitOfWorkOther, qty, orderDetail);
                                    //10.24新增
                                    if (allocateSummaryProcessorOther != null)
                                    {
                                        allocateSummaryProcessorOther.ReCalcAllocateData(allocateSummaryProcessor, childUnity, unitOfWorkOther, item);
                                    }

                                    unitOfWork.ResetCommit();
                                    unitOfWork.OnlyCommitToUnitOfWork();

                                    //判断如果是子商品收货的【子商品分配的时候，会分子商品，母商品的明细出来】，需要把分配的数量也一起返回到订单明细上去【模拟B2C的一件代发(子商品)只单方面的分配子商品】
                                    if (isMain && lstPickDetail != null && lstPickDetail.Any())
                                    {
                                        // Collecting the main component's picks here is what lets
                                        // later component lines of the same order and kit follow
                                        // them.
                                        lstOutsideShippingPickDetail.AddRange(lstPickDetail);
                                        childUnity.Resolve<SCM.WMS7.Service.OutboundInfoService>().UpdateAllocateBomInfo(item, lstBomData, false, lstPickDetail, childRequest);
                                    }

                                    // The in-memory line is updated too, so the models list
                                    // carries the quantity allocated during this call. Example: 2
                                    // allocated before and picks of 3 and 1 give 6.
                                    item.ALLOCATED_QTY = item.ALLOCATED_QTY + lstPickDetail.Sum(s => s.ALLOCATED_QTY);


                                    // Default-rule values for the line's owner are applied to each
                                    // new pick before the commit, so they are saved in the same
                                    // transaction.
                                    var dataDefaultAllocationDetailProcessor = childUnity.Resolve<DataDefaultRuleAllocationDetailProcessor>();
                                    dataDefaultAllocationDetailProcessor.Init(item.OWNER_ID);
                                    lstPickDetail.ForEach(f =>
                                    {
                                        dataDefaultAllocationDetailProcessor.SetShippingOrderAllocationDetailData(f);
                                        dataDefaultAllocationDetailProcessor.SetDataDefault(f);
                                    });

                                    // The unit of work is committed while the transaction is still
                                    // open, so its writes become durable only with the transaction
                                    // commit that follows.
                                    childUnitOfWork.Commit();
                                    tran.Commit();
                                    LogEx.LogInfo(C.R("自动分配:多线程-单条明细" + businessId + "分配完成"));
                                    isNext = true;
                                    lstResult.Add(new SyncResult()
                                    {
                                        WH_ID = item.WH_ID,
                                        DATA_ID = item.SHIPPING_ORDER_ID,
                                        DATA_LINE_ID = item.LINE_ID.ToString(),
                                        IS_OK = "Y",
                                        ERROR_MSG = ""
                                    });

                                    LogEx.LogInfo(C.R("自动分配:多线程-单条明细" + businessId + "发送分配消息"));
                                    // The allocated message is sent only after the commit, so
                                    // receivers never see an allocation that could still roll
                                    // back; a failure in sending it is only logged.
                                    try
                                    {
                                        childUnity.Resolve<SCM.WMS7.Service.OutboundInfoService>().SendOrderDetailAllocatedMessage(childUnity, item.WH_ID, item.SHIPPING_ORDER_ID, item.LINE_ID.ToString());
                                    }
                                    catch (Exception postEx)
                                    {
                                        LogEx.LogError(postEx);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Summary state is shared by all lines, so it is reset for
                                    // this item; an error here is only logged so the rollback
                                    // still runs.
                                    if (allocateSummaryProcessor != null)
                                    {
                                        try
                                        {
                                            allocateSummaryProcessor.ResetBeforeAllocateQty(item);
                                        }
                                        catch (Exception exs)
                                        {
                                            LogEx.LogDebug(exs.Message);
                                        }
                                    }
                                    LogEx.LogInfo(C.R("自动分配:订单-" + item.SHIPPING_ORDER_ID + "-" + item.LINE_ID.ToString() + "分配失败【" + ex.Message + ex.InnerException + "】"));
                                    try
                                    {
                                        // Reset and rollback sit in their own try so that a
                                        // failure there still lets the failure result below be
                                        // recorded.
                                        childUnitOfWork.Reset();
                                        tran.Rollback();
                                    }
                                    catch (Exception exx)
                                    {
                                        LogEx.LogDebug(exx.Message);
                                    }
                                    // LOG_ID holds the order-line key used in the logs, so the
                                    // failed result can be matched to its business log entry.
                                    lstResult.Add(new SyncResult()
                                    {
                                        WH_ID = item.WH_ID,
                                        DATA_ID = item.SHIPPING_ORDER_ID,
                                        DATA_LINE_ID = item.LINE_ID.ToString(),
                                        IS_OK = "N",
                                        LOG_ID = businessId,
                                        ERROR_MSG = string.Format("{0},{1},{2}:{3}", item.SHIPPING_ORDER_ID, item.LINE_ID.ToString(), C.R("OutboundInfoService_000081"), ex.Message.ToString())
                                    });
                                }
                            }

                            // isNext stays false whenever the transaction block threw; a failure
                            // to send the message does not count, since it is caught after isNext
                            // is set.
                            if (!isNext)
                            {
                                //自动分配失败的，把该数据的明细ID，记录到注册表日志表，让客户自己看的，无需自动循环分配
                                ScopedTask.Run((taskUnity) =>
                                {
                                    // Runs in its own scope and receives the login user, session
                                    // id and wh captured from this call.
                                    taskUnity.Resolve<SCM.WMS7.Service.OutboundInfoService>().UpdateBusinessLog(item, businessId, loginUser, userssid, wh);
                                });
                            }
                        }

                        //后台执行 把自动分配的日志 多线程执行
                        MultiTaskFactory.RunTask(() => CommonMethod.LogBusiness(dicLogBusinessList, UserContext.GetLoginUser(), UserContext.GetUserSessionID()));
                    }
                }
            }
            LogEx.LogInfo(C.R("自动分配:多线程-处理完成"));

            // Contains results for checked and allocated groups only; skipped summary details add
            // nothing.
            return lstResult;
        }

        /// <summary>
        /// Overwrites the instance field with the given value, null included, for the life of this
        /// service instance.
        /// </summary>
        public void SetWaveIsWholeCancelAllocate(string waveIsWholeCancelAllocate)
        {
            this.waveIsWholeCancelAllocate = waveIsWholeCancelAllocate;
        }

        /// <summary>
        /// 设置跟方案绑定的预套规则: for an order in a wave whose template is found, the template's
        /// pre-allocation rule (into AssignAllocateRuleId) and rotation rule (into rotationRuleId),
        /// as the standard OutboundInfoService does; an order outside a wave leaves both as they are.
        /// </summary>
        private void SetWaveTemplateRule(IWmsWorkContext unity, string shippingOrderId)
        {
            // Each lookup returns early on a missing record or empty id, leaving both rule fields
            // as they were.
            var crud = unity.Resolve<CrudRepositoryBase>();
            var order = crud.GetByID<shipping_order>(shippingOrderId);
            if (order == null || string.IsNullOrEmpty(order.WAVE_ID))
            {
                return;
            }
            var waveModel = crud.GetByID<wave>(order.WAVE_ID);
            var template = waveModel == null || string.IsNullOrEmpty(waveModel.WAVE_TEMPLATE_ID) ? null : crud.GetByID<wave_template>(waveModel.WAVE_TEMPLATE_ID);
            if (template == null)
            {
                return;
            }
            // An empty pre-allocation rule id is stored as null, while the rotation rule is copied
            // as it is, empty or not.
            AssignAllocateRuleId = string.IsNullOrEmpty(template.PRE_ALLOCATE_RULE_ID) ? null : template.PRE_ALLOCATE_RULE_ID;
            rotationRuleId = template.ROTATION_RULE;
        }
    }
}
