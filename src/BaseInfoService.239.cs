/*
 * Looks up warehouse waves for a wave list screen and returns them as WaveQueryDTO rows, newest
 * first. GetWaveList first gathers candidate waves from three sources: a wave id fragment, LPN
 * conditions resolved through the shipping pick list view, and shipping orders matched by external
 * order id or waybill number. When nothing was gathered and no id, order or waybill was given, it
 * runs a paged wave query built from status, mode, picker, caller and owner-authority conditions.
 * Otherwise it filters the gathered waves in memory. Both paths narrow the waves by the shipping
 * orders the user may work on for the given execution step.
 */
using SCM.MES.Contract.ConvertValue;
using SCM.WMS7.Contract.CommandOrders;
using SCM.WMS7.Contract.WebWork.IService;
using SCM.WMS7.Contract.WMS7.IService;
using SCM.WMS7.Contract.WMS7.IService.IInterface.Manager;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ProductWeight;
using SCM.WMS7.Service.Extensions;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WebApiController;
using Quantum.Configs;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.AppSettingManage;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache.Redis;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Entity.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.Entity.Query.Expressions;
using Quantum.FrameWorkCore.EFEx.Entity.SqliteModels;
using Quantum.FrameWorkCore.EFEx.ProcedureExecutionServices;
using Quantum.FrameWorkCore.EFEx.ServiceCollector;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.Utility.ExportToExcel;
using Quantum.FrameWorkCore.Utility.Grind;
using Quantum.FrameWorkCore.Utility.Wel;
using Quantum.FrameWorkCore.WorkContexts;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using static SCM.WMS7.Service.Common.UserLisenceMethod;
using DynamicSearch = Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Candidate waves collect in waveModels; the later branch choice depends on whether that
        /// list is empty. Returning early with an empty list means that no wave survives the LPN,
        /// area/location or license restrictions. The caller's search object is changed in place
        /// when it holds LPN conditions.
        /// </summary>
        public List<WaveQueryDTO> GetWaveList(string waveId, string externalOrderId, string waybillNo, string wavestatus, string orderstatus, string waveOperationMode, string waveStockupMode, string wavePickBy, WHConfigQueryDTO wh, DynamicSearch.SearchParameters search = null, string execstep = "")
        {
            // Mapped DTOs are collected here and sorted by CREATED_DATE descending before the
            // method returns.
            var result = new List<WaveQueryDTO>();
            // 创建工作单元上下文
            var ctx = UnityTool.GetUnityContainer(ref wh);
            UserContext.GetLoginUser();
            // 初始化波次服务、出货相关服务
            var waveSvc = ctx.Resolve<CrudRepository<wave>>();
            var detailSvc = ctx.Resolve<CrudRepository<wave_detail>>();
            var repo = ctx.Resolve<CrudRepositoryBase>();
            var _workUnit = ctx.Resolve<UnitOfWork<scmwmsContext>>();
            // The method only reads, so automatic change detection is switched off on this unit of
            // work's context; it stays off for the rest of that context's use.
            _workUnit.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            var waveModels = new List<wave>();
            if (waveId != null && !string.IsNullOrWhiteSpace(waveId))
            {
                // This is a substring match, so a waveId of "W01" also picks up "W010", "AW01" and
                // so on.
                var modelList = waveSvc.GetByQuery(q => q.WAVE_ID.Contains(waveId)).ToList();
                if (modelList != null)
                {
                    waveModels.AddRange(modelList);
                }
            }
            if (search != null)
            {
                if (search.QueryModel != null && search.QueryModel.Items != null)
                {
                    // LPN_ID and TO_LPN_ID are not wave columns. They are resolved to wave ids
                    // through v_shipping_pick_list, and the wave query is then rerun with those
                    // ids.
                    if (search.QueryModel.Items.Any(x => x.Field == "LPN_ID" || x.Field == "TO_LPN_ID"))
                    {
                        //从界面传过来的查询条件中分离出订单相关的条件
                        var conditions = search.QueryModel.Items.Where(x => x.Field == "LPN_ID" || x.Field == "TO_LPN_ID");
                        var subsearch = new DynamicSearch.SearchParameters();
                        // The sub-query reads at most 9999 pick-list rows, and wave ids are taken
                        // only from those rows.
                        subsearch.PageInfo.PageSize = 9999;
                        subsearch.QueryModel.Items.AddRange(conditions);
                        // Null wave ids are dropped and duplicates collapse, since many pick rows
                        // can share one wave.
                        var waveids = repo.GetByPage<v_shipping_pick_list>(subsearch).Select(x => x.WAVE_ID).RemoveNull().Distinct().ToList();
                        if (!string.IsNullOrWhiteSpace(waveId))
                        {
                            // A waveId argument narrows the LPN-derived ids by substring as well,
                            // so both filters must match.
                            waveids = waveids.Where(x => x.Contains(waveId)).ToList();
                        }
                        //没有符合条件的波次单，直接返回
                        if (!waveids.Any())
                        {
                            return new List<WaveQueryDTO>();
                        }
                        //前面的查询条件中去掉订单相关的查询条件
                        search.QueryModel.Items.RemoveAll(conditions.ToArray());
                        //加上波次条件
                        search.QueryModel.Items.Add(new ConditionItem("WAVE_ID", QueryMethod.In, waveids.ToArray()));
                        // This replaces waveModels outright, so any waves found by waveId above
                        // are kept only if they also match the LPN-derived ids.
                        waveModels = repo.GetByPage<wave>(search).ToList();
                    }
                }
            }
            var ownerAuthCons = new DynamicSearch.SearchParameters();
            // ownerAuthCons starts from the user's OWNER authority conditions. It is used only by
            // the shipping order query at 129, so the conditions added below have no effect unless
            // an external order id or waybill number was given.
            ownerAuthCons.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(ctx, new string[] { "OWNER" }));
            #region 加上查询条件
            if (externalOrderId != null && !string.IsNullOrWhiteSpace(externalOrderId))
            {
                // The external order and waybill conditions carry the same OrGroup,
                // WAVE_ORDER_QUERY, so they form one group in the query.
                ownerAuthCons.QueryModel.Items.Add(new ConditionItem { Field = "EXTERNAL_ORDER_ID", Method = QueryMethod.ContainsKeywords, Value = externalOrderId, OrGroup = "WAVE_ORDER_QUERY" });
            }
            if (waybillNo != null && !string.IsNullOrWhiteSpace(waybillNo))
            {
                ownerAuthCons.QueryModel.Items.Add(new ConditionItem { Field = "WAYBILL_NO", Method = QueryMethod.ContainsKeywords, Value = waybillNo, OrGroup = "WAVE_ORDER_QUERY" });
            }
            if (!string.IsNullOrEmpty(orderstatus))
            {
                // orderstatus is a comma list; for example "30,40" becomes an In condition on
                // ORDER_STATUS_SC over {"30","40"}, with empty entries dropped.
                var arrOrderStatus = orderstatus.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                ownerAuthCons.QueryModel.Items.Add(
                    new ConditionItem() { Field = "ORDER_STATUS_SC", Method = QueryMethod.In, Value = arrOrderStatus }
                );
            }
            if (!string.IsNullOrWhiteSpace(externalOrderId) || !string.IsNullOrWhiteSpace(waybillNo))
            {
                // User license conditions are added unless the license option exists and is
                // disabled; a null option counts as enabled.
                if (userLisenseOption == null || !userLisenseOption.Disabled)
                {
                    UserLisenceMethod.UserLisenceSearch<shipping_order>("PK", ownerAuthCons, wh);
                }
                var shippingOrders = _workUnit.DataContext.shipping_order.AsNoTracking().Where(ownerAuthCons.QueryModel, "").ToList();
                // Each matching shipping order is mapped to a wave through its first wave_detail
                // row. Orders with no detail keep the blank placeholder wave and are skipped by
                // the WAVE_ID check. Waves already in waveModels are not added twice.
                foreach (var item in shippingOrders)
                {
                    wave_detail wavedetail = new wave_detail();
                    wave wave = new wave();
                    wavedetail = detailSvc.GetByQuery(s => s.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).FirstOrDefault();
                    if (wavedetail != null && !string.IsNullOrWhiteSpace(wavedetail.WAVE_ID))
                    {
                        wave = waveSvc.GetByID(wavedetail.WAVE_ID);
                    }
                    if (wave != null && !string.IsNullOrWhiteSpace(wave.WAVE_ID) && waveModels.FirstOrDefault(f => f.WAVE_ID == wave.WAVE_ID) == null)
                    {
                        waveModels.Add(wave);
                    }
                }
            }
            if (!string.IsNullOrEmpty(wavestatus))
            {
                var ostatus = wavestatus.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                // The wave status filter applies to every gathered wave. For example, wavestatus
                // "20,35" keeps only waves whose WAVE_STATUS_SC is "20" or "35", which can empty
                // the list.
                waveModels = waveModels.Where(w => ostatus.Contains(w.WAVE_STATUS_SC)).ToList();
            }

            #endregion
            #region 更无查询条件时走分页查询

            // The paged query runs only when nothing was gathered and no id, order or waybill was
            // given. If one of those was given but matched nothing, the else branch runs with an
            // empty candidate list and returns no rows.
            if (waveModels.Count == 0
                && string.IsNullOrWhiteSpace(waveId)
                && string.IsNullOrWhiteSpace(externalOrderId)
                && string.IsNullOrWhiteSpace(waybillNo)
            )
            {
                var waveSearch = new DynamicSearch.SearchParameters();
                if (waveId != null && !string.IsNullOrWhiteSpace(waveId))
                {
                    waveSearch.QueryModel.Items.Add(new ConditionItem { Field = "WAVE_ID", Method = QueryMethod.ContainsKeywords, Value = waveId });
                }

                if (search?.QueryModel?.Items == null || !search.QueryModel.Items.Any(x => x.Field == "WAVE_STATUS_SC"))
                {
                    // This default status set is used when neither the caller's search nor
                    // wavestatus names any wave status; a non-empty wavestatus replaces it.
                    var wavestatusList = new List<string>() { "15", "20", "25", "35", "41", "45", "55", "75", "80" };
                    if (!string.IsNullOrEmpty(wavestatus))
                    {
                        wavestatusList = wavestatus.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    }
                    waveSearch.QueryModel.Items.Add(
                        new ConditionItem() { Field = "WAVE_STATUS_SC", Method = QueryMethod.In, Value = wavestatusList.ToArray() }
                    );
                }
                // The owner authority conditions are rebuilt here for the wave query because
                // ownerAuthCons was aimed at shipping orders.
                waveSearch.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(ctx, new string[] { "OWNER" }));
                // 波次操作模式
                if (!string.IsNullOrEmpty(waveOperationMode))
                {
                    waveSearch.QueryModel.Items.Add(
                         new ConditionItem()
                         {
                             Field = "WAVE_OPERATION_MODE",
                             Method = QueryMethod.Equal,
                             Value = waveOperationMode
                         }
                     );
                }
                // 备货模式
                if (!string.IsNullOrEmpty(waveStockupMode))
                {
                    waveSearch.QueryModel.Items.Add(
                        new ConditionItem()
                        {
                            Field = "WAVE_STOCKUP_MODE",
                            Method = QueryMethod.Equal,
                            Value = waveStockupMode
                        }
                     );
                }
                // 拣货员
                if (!string.IsNullOrEmpty(wavePickBy))
                {
                    // A picker filter adds two conditions with no Method set: IS_WAVE_ASSIGN must
                    // be "Y", and WAVE_PICK_BY must match wavePickBy.
                    waveSearch.QueryModel.Items.Add(
                        new ConditionItem()
                        {
                            Field = "IS_WAVE_ASSIGN",
                            Value = "Y"
                        }
                     );
                    waveSearch.QueryModel.Items.Add(
                         new ConditionItem()
                         {
                             Field = "WAVE_PICK_BY",
                             Value = wavePickBy
                         }
                     );
                }
                #region 加上查询条件
                if (search != null)
                {
                    // 查询条件
                    if (search.QueryModel != null && search.QueryModel.Items != null && search.QueryModel.Items.Count > 0)
                    {
                        // The caller's conditions are appended after the built ones. After the LPN
                        // branch, these include the WAVE_ID In condition that replaced the LPN
                        // conditions.
                        waveSearch.QueryModel.Items.AddRange(search.QueryModel.Items);
                    }
                    if (search.PageInfo != null && search.PageInfo.PageSize > 0)
                    {
                        // Caller paging is adopted only when it has a positive page size;
                        // otherwise waveSearch keeps its default PageInfo.
                        waveSearch.PageInfo = search.PageInfo;
                    }
                }
                #endregion
                var search2 = new DynamicSearch.SearchParameters();
                var shippingOrderIds = new List<string>();
                if (userLisenseOption == null || !userLisenseOption.Disabled)
                {
                    // ExecAddAuthAreaOrLocByOrderID supplies the order ids allowed by area or
                    // location authority for this step. Only a null result triggers the direct SQL
                    // fallback below; an empty list does not.
                    var orderids = CommonMethod.ExecAddAuthAreaOrLocByOrderID("PK", wh, execstep: execstep);
                    if (orderids != null)
                    {
                        shippingOrderIds.AddRange(orderids);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(execstep))
                        {
                            // The fallback reads pick detail rows in the listed order statuses,
                            // then keeps the rows that still have work for the requested step.
                            var now = repo.SqlQuery<ShippingPickDetailQuery>("SELECT SHIPPING_ORDER_ID,LOC,ALLOCATED_QTY,PICKED_QTY,SHIPPED_QTY,REVIEWED_QTY FROM SHIPPING_PICK_DETAIL WHERE ORDER_STATUS_SC IN ('10','25','30','35','40','55')");
                            if (execstep == OrderOptionStep.Pick.ToString())
                            {
                                now = now.Where(w => w.ALLOCATED_QTY > 0).ToList();
                            }
                            if (execstep == OrderOptionStep.Review.ToString())
                            {
                                // For the review step, a row qualifies when shipped plus picked
                                // exceeds reviewed. For example, shipped 2, picked 3 and reviewed
                                // 4 give 1, so the row is kept; picked 3 and reviewed 3 with
                                // nothing shipped give 0, so it is dropped.
                                now = now.Where(w => w.SHIPPED_QTY + w.PICKED_QTY - w.REVIEWED_QTY > 0).ToList();
                            }
                            if (execstep == OrderOptionStep.Shipping.ToString())
                            {
                                now = now.Where(w => w.PICKED_QTY > 0).ToList();
                            }
                            if (now.Any())
                            {
                                shippingOrderIds.AddRange(now.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList());
                            }
                        }
                    }

                    // With an execution step set, an empty order id list means no wave can
                    // qualify, so the method returns an empty list without querying waves.
                    if (!string.IsNullOrEmpty(execstep) && !shippingOrderIds.Any())
                    {
                        return new List<WaveQueryDTO>();
                    }

                    // License order ids either seed an empty list or intersect a non-empty one.
                    // For example, {A,B,C} with license ids {B,C,D} becomes {B,C}.
                    var lisenceOrderids = UserLisenceMethod.RenUserLisenceKeyID<wave_detail>("PK", wh);
                    if (lisenceOrderids != null && lisenceOrderids.Any())
                    {
                        if (!shippingOrderIds.Any())
                        {
                            shippingOrderIds.AddRange(lisenceOrderids);
                        }
                        else
                        {
                            shippingOrderIds = shippingOrderIds.Where(w => lisenceOrderids.Contains(w)).ToList();
                        }
                    }

                    // The intersection above can empty the list, so the step check is repeated.
                    if (!string.IsNullOrEmpty(execstep) && !shippingOrderIds.Any())
                    {
                        return new List<WaveQueryDTO>();
                    }
                }
                // For the pick step with setting SYS-SLHK-10001 on, orders are narrowed to those
                // whose pick detail still has allocated quantity and an empty PICK_UDF1.
                if (!string.IsNullOrEmpty(execstep)
                    && execstep == OrderOptionStep.Pick.ToString()
                    && CacheSysSetting.IsSettingSwitchOn(ctx, "SYS-SLHK-10001")
                    && shippingOrderIds.Any())
                {
                    // Each id has backslashes doubled and single quotes doubled before being
                    // joined into the literal IN list.
                    var detailList = repo.SqlQuery<ShippingPickDetailQuery>("SELECT SHIPPING_ORDER_ID FROM SHIPPING_PICK_DETAIL WHERE ORDER_STATUS_SC IN ('10','25','30','35','40','55') AND SHIPPING_ORDER_ID IN ('" + string.Join("','", shippingOrderIds.Select(x => (x ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''")).ToArray()) + "') AND ALLOCATED_QTY > 0 AND (PICK_UDF1 = '' OR PICK_UDF1 IS NULL)");
                    if (detailList.Any())
                    {
                        // When the query returns no rows, shippingOrderIds keeps its earlier
                        // contents. The check below therefore returns early only if the list was
                        // already empty.
                        shippingOrderIds = detailList.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                    }

                    if (!string.IsNullOrEmpty(execstep) && !shippingOrderIds.Any())
                    {
                        return new List<WaveQueryDTO>();
                    }
                }
                if (shippingOrderIds.Any())
                {
                    // If wavestatus includes "10", no SHIPPING_ORDER_ID restriction is added, and
                    // waves are not limited by the authorized orders.
                    if (wavestatus == null || !wavestatus.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Contains("10"))
                    {
                        search2.QueryModel.Items.Add(
                            new ConditionItem("SHIPPING_ORDER_ID", QueryMethod.In, shippingOrderIds)
                        );
                    }
                }

                // search2 holds a condition only when the order id restriction above was added.
                // The restriction reaches the wave query indirectly, as the WAVE_ID set of the
                // wave_detail rows for those orders.
                if (search2.QueryModel.Items.Any())
                {
                    var waveList = _workUnit.DataContext.wave_detail.AsNoTracking().Where(search2.QueryModel, "").ToList();
                    // 获取本地设置开启波次分配拣货任务的波次明细数据
                    waveList = ctx.Resolve<IWaveStockupService>().FilteWaveBySyseting(waveList);
                    string[] waveids = waveList.Select(s => s.WAVE_ID).Distinct().ToArray();
                    waveSearch.QueryModel.Items.Add(new ConditionItem() { Field = "WAVE_ID", Method = QueryMethod.In, Value = waveids });
                }

                // Paging is applied after this sort, so each page holds the newest waves first.
                waveSearch.PageInfo.SortField = "CREATED_DATE DESC";

                // 获取本地设置开启波次分配拣货任务后, 过滤不满足条件的波次数据
                if (CacheSysSetting.IsSettingSwitchOn(ctx, "SYS-SLHK-10001"))
                {
                    // With SYS-SLHK-10001 on, two conditions share the WAVE_UDF1 OrGroup: one
                    // equality with no value set, and one equal to "否".
                    waveSearch.QueryModel.Items.Add(
                        new ConditionItem() { Field = "WAVE_UDF1", Method = QueryMethod.Equal, OrGroup = "WAVE_UDF1" }
                    );
                    waveSearch.QueryModel.Items.Add(
                        new ConditionItem() { Field = "WAVE_UDF1", Method = QueryMethod.Equal, Value = "否", OrGroup = "WAVE_UDF1" }
                    );
                }

                // GetByPage applies waveSearch's conditions, sort and page, so only one page of
                // waves is mapped.
                waveModels = waveSvc.GetByPage(waveSearch).ToList();
                foreach (var model in waveModels)
                {
                    var f = WmsAutoMapper.Mapper.Map<wave, WaveQueryDTO>(model);
                    // Each mapped DTO is passed through ToConvertValue before it is added.
                    f = f.ToConvertValue<WaveQueryDTO>();
                    result.Add(f);
                }
            }
            #endregion
            // 放在应一开始后 分页条件会取不到数据
            else
            {
                // In this branch, waveSearch is applied to wave_detail rather than wave. It
                // restricts detail rows to the gathered wave ids, so no paging takes place.
                var waveSearch = new DynamicSearch.SearchParameters();
                waveSearch.QueryModel.Items.Add(new ConditionItem() { Field = "WAVE_ID", Method = QueryMethod.In, Value = waveModels.Select(s => s.WAVE_ID).Distinct().ToList() });
                var shippingOrderIds = new List<string>();
                if (userLisenseOption == null || !userLisenseOption.Disabled)
                {
                    var orderids = CommonMethod.ExecAddAuthAreaOrLocByOrderID("PK", wh, execstep: execstep);
                    if (orderids != null)
                    {
                        shippingOrderIds.AddRange(orderids);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(execstep))
                        {
                            // This fallback reads the same statuses as in the paged branch, but
                            // without SHIPPED_QTY.
                            var now = repo.SqlQuery<ShippingPickDetailQuery>("SELECT SHIPPING_ORDER_ID,LOC,ALLOCATED_QTY,PICKED_QTY,REVIEWED_QTY FROM SHIPPING_PICK_DETAIL WHERE ORDER_STATUS_SC IN ('10','25','30','35','40','55')");
                            if (execstep == OrderOptionStep.Pick.ToString())
                            {
                                now = now.Where(w => w.ALLOCATED_QTY > 0).ToList();
                            }
                            if (execstep == OrderOptionStep.Review.ToString())
                            {
                                // Here the review step keeps rows where picked exceeds reviewed.
                                // For example, picked 5 and reviewed 3 give 2, so the row is kept;
                                // picked 5 and reviewed 5 give 0, so it is dropped.
                                now = now.Where(w => w.PICKED_QTY - w.REVIEWED_QTY > 0).ToList();
                            }
                            if (execstep == OrderOptionStep.Shipping.ToString())
                            {
                                now = now.Where(w => w.PICKED_QTY > 0).ToList();
                            }
                            if (now.Any())
                            {
                                shippingOrderIds.AddRange(now.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList());
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(execstep) && !shippingOrderIds.Any())
                    {
                        return new List<WaveQueryDTO>();
                    }

                    // License order ids seed or intersect the list exactly as in the paged branch.
                    var lisenceOrderids = UserLisenceMethod.RenUserLisenceKeyID<wave_detail>("PK", wh);
                    if (lisenceOrderids != null && lisenceOrderids.Any())
                    {
                        if (!shippingOrderIds.Any())
                        {
                            shippingOrderIds.AddRange(lisenceOrderids);
                        }
                        else
                        {
                            shippingOrderIds = shippingOrderIds.Where(w => lisenceOrderids.Contains(w)).ToList();
                        }
                    }

                    if (!string.IsNullOrEmpty(execstep) && !shippingOrderIds.Any())
                    {
                        return new List<WaveQueryDTO>();
                    }
                }
                if (!string.IsNullOrEmpty(execstep)
                    && execstep == OrderOptionStep.Pick.ToString()
                    && CacheSysSetting.IsSettingSwitchOn(ctx, "SYS-SLHK-10001")
                    && shippingOrderIds.Any())
                {
                    // The same pick-step narrowing as in the paged branch applies; with no
                    // matching rows, the list stays unchanged.
                    var detailList = repo.SqlQuery<ShippingPickDetailQuery>("SELECT SHIPPING_ORDER_ID FROM SHIPPING_PICK_DETAIL WHERE ORDER_STATUS_SC IN ('10','25','30','35','40','55') AND SHIPPING_ORDER_ID IN ('" + string.Join("','", shippingOrderIds.Select(x => (x ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''")).ToArray()) + "') AND ALLOCATED_QTY > 0 AND (PICK_UDF1 = '' OR PICK_UDF1 IS NULL)");
                    if (detailList.Any())
                    {
                        shippingOrderIds = detailList.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                    }

                    if (!string.IsNullOrEmpty(execstep) && !shippingOrderIds.Any())
                    {
                        return new List<WaveQueryDTO>();
                    }
                }
                if (shippingOrderIds.Any())
                {
                    // Requesting status "10" again skips the order id restriction, so every detail
                    // row of the gathered waves counts.
                    if (wavestatus == null || !wavestatus.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Contains("10"))
                    {
                        waveSearch.QueryModel.Items.Add(
                            new ConditionItem("SHIPPING_ORDER_ID", QueryMethod.In, shippingOrderIds)
                        );
                    }
                }


                // Matching wave_detail rows decide which gathered waves survive. A wave with no
                // detail row for an allowed order is dropped.
                var waveList = _workUnit.DataContext.wave_detail.AsNoTracking().Where(waveSearch.QueryModel, "").ToList();
                // 获取本地设置开启波次分配拣货任务的波次明细数据
                waveList = ctx.Resolve<IWaveStockupService>().FilteWaveBySyseting(waveList);
                string[] waveids = waveList.Select(s => s.WAVE_ID).Distinct().ToArray();
                // Waves keep their gathered order here; the final sort orders them by creation
                // date.
                var waveModels2 = waveModels.Where(w => waveids.Contains(w.WAVE_ID));

                // 获取本地设置开启波次分配拣货任务后, 过滤不满足条件的波次数据
                if (CacheSysSetting.IsSettingSwitchOn(ctx, "SYS-SLHK-10001"))
                {
                    // Under SYS-SLHK-10001, waves whose WAVE_UDF1 is null or "否" are kept; any
                    // other value, including an empty string, is dropped.
                    waveModels2 = waveModels2.Where(w => w.WAVE_UDF1 == null || w.WAVE_UDF1 == "否").ToList();
                }
                foreach (var model in waveModels2)
                {
                    var f = WmsAutoMapper.Mapper.Map<wave, WaveQueryDTO>(model);
                    f = f.ToConvertValue<WaveQueryDTO>();
                    result.Add(f);
                }
            }
            // Both branches end here. The final sort matters most for the else branch, whose waves
            // were never sorted by the database.
            return result.OrderByDescending(o => o.CREATED_DATE).ToList();
        }
    }
}
