  /*
   * Runs automatic stock-up for a list of waves and reports each wave's outcome as SyncResult rows
   * with IS_OK "Y" or "N". The list entry point takes a warehouse-wide lock and waits until no
   * replenishment is being processed. It then picks one of two paths from system setting
   * SYS-Metro-10001. On one path the shipping wave service stocks up each wave whole, and
   * event-log messages follow in the background. On the other, each wave's template decides
   * whether its distinct shipping orders go to the outbound service or to the store-mode routine,
   * and a whole-cancel stock-up call over the same waves follows either path.
   */
  using SCM.WMS7.DTO.Result;
using SCM.WMS7.DTO.Query;
using System;
namespace SCM.WMS7.Service
{
  using Autofac;
  using Newtonsoft.Json.Linq;
  using Nest;
  using NotMetro.Common;
  using Quantum.Applications;
  using Quantum.Framework;
  using Quantum.Framework.QuantumContexts;
  using Context = Quantum.Framework.QuantumContexts.Context;
  using Quantum.Framework.Core;
  using Quantum.Framework.Core.Utility;
  using Quantum.Framework.Cqrs.Dto;
  using Quantum.Framework.Infrastructure;
  using Quantum.Framework.WebApp;
  using Quantum.FrameWorkCore;
  using Quantum.FrameWorkCore.BaseClass.Service;
  using Quantum.FrameWorkCore.CommonLib;
  using Quantum.FrameWorkCore.CommonLib.Util;
  using Quantum.FrameWorkCore.CommonModels;
  using Quantum.FrameWorkCore.CommonModels.DTO;
  using Quantum.FrameWorkCore.ComponentModel;
  using Quantum.FrameWorkCore.ConfigCenter;
  using Quantum.FrameWorkCore.CustInf;
  using Quantum.FrameWorkCore.CustomAttribute;
  using Quantum.FrameWorkCore.DependencyInjection;
  using Quantum.FrameWorkCore.EFEx;
  using Quantum.FrameWorkCore.ExceptionEx;
  using Quantum.FrameWorkCore.ExpressionResolver;
  using Quantum.FrameWorkCore.ExpressionResolver.CompareList;
  using Quantum.FrameWorkCore.FileLoader;
  using Quantum.FrameWorkCore.JsonEx;
  using Quantum.FrameWorkCore.Log;
  using Quantum.FrameWorkCore.Utility;
  using Quantum.FrameWorkCore.Validation;
  using Quantum.FrameWorkCore.WebUI;
  using SCM.Configration.API;
  using SCM.Configration.DTO;
  using SCM.Contract.Common;
  using SCM.Contract.ConvertValue;
  using SCM.Contract.Log;
  using SCM.Contract.Message;
  using SCM.RoleManage;
  using SCM.RoleManage.DTO;
  using SCM.WMS7.API;
  using SCM.WMS7.DTO;
  using SCM.WMS7.DTO.Api;
  using SCM.WMS7.DTO.Api.ODC;
    using SCM.WMS7.DTO.DTO.NY;
    using SCM.WMS7.DTO.DTO.OMS;
    using SCM.WMS7.DTO.Enum;
  using SCM.WMS7.DTO.Enum.Common;
  using SCM.WMS7.DTO.Enum.Const;
  using SCM.WMS7.DTO.Filter;
  using SCM.WMS7.DTO.MailData;
  using SCM.WMS7.DTO.Other;
  using SCM.WMS7.DTO.Report;
  using SCM.WMS7.DTO.Report.BaseInfoRport;
  using SCM.WMS7.DTO.Report.Common;
  using SCM.WMS7.DTO.Report.Inventory;
  using SCM.WMS7.DTO.Report.Manage;
  using SCM.WMS7.DTO.Report.SummaryReport;
  using SCM.WMS7.DTO.SSO;
  using SCM.WMS7.DTO.Wap;
  using SCM.WMS7.DTO.WapDTO;
  using SCM.WMS7.Model.Entity;
  using SCM.WMS7.Model.Models;
  using model = SCM.WMS7.Model.Models;
  using SCM.WMS7.Repository.Repository.Implements;
  using SCM.WMS7.Repository.Repository.Interface;
  using SCM.WMS7.Service.Api.V3;
  using SCM.WMS7.Service.Base.Methods;
  using SCM.WMS7.Service.Common;
  using SCM.WMS7.Service.Common.Cache;
  using SCM.WMS7.Service.Common.DataCacheService;
  using SCM.WMS7.Service.Common.EFEx;
  using SCM.WMS7.Service.CQRS.Dto;
  using SCM.WMS7.Service.CQRS.Dto._Spc_;
  using SCM.WMS7.Service.CQRS.Dto._Spc_.MailData;
  using SCM.WMS7.Service.CQRS.Dto.Common;
  using SCM.WMS7.Service.CQRS.Handlers;
  using SCM.WMS7.Service.Extended;
  using SCM.WMS7.Service.Find;
  using SCM.WMS7.Service.Fixes.Base;
  using SCM.WMS7.Service.Fixes.DB.Inv;
  using SCM.WMS7.Service.Fixes.DB.Payment;
  using SCM.WMS7.Service.Fixes.DB.Receipt;
  using SCM.WMS7.Service.Fixes.DB.Stockup;
  using SCM.WMS7.Service.Fixes.DB.Transfer;
  using SCM.WMS7.Service.Fixes.Snapshot;
  using SCM.WMS7.Service.IService;
  using SCM.WMS7.Service.Inv;
  using SCM.WMS7.Service.Receive;
  using SCM.WMS7.Service.WapService;
  using System;
  using System.Collections.Generic;
  using System.Data;
  using System.Linq;
  using System.Threading;

    public partial class WaveStockupService : BaseService, IWaveStockupService
    {
        /// <summary>
        /// Work context passed to the constructor; every collaborator below is resolved from it, so
        /// they share its scope.
        /// </summary>
        private IWmsWorkContext _unity;
        private BaseService _baseService;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private CrudRepositoryBase _repo;
        private DTO_LOGIN_USER_INFO _user;
        private BaseDataServiceEx _baseDataEx;
        private NextNumGenService _genService;
        private OutboundInfoService _outboundService;
        private Service.Outbound.OutboundCommonMethod _commonMethod;
        private Service.Outbound.OutboundFunction _function;
        private Service.Inv.InvFunction _invfunction;
        private DistributeRuleService _ruleService;
        private InvInfoService _invInfService;
        /// <summary>
        /// Handed to the shipping wave service before each wave on the setting-driven path.
        /// </summary>
        private WaveStockupOptions _options;
        private Service.Outbound.WaveStockupDetailHandler _handler;
        private model.wave_stockup_detail detail;
        private model.wave wave;
        private string waveId;
        /// <summary>
        /// Read from the session on first access and cached for the life of this instance, so a
        /// later change of login user is not picked up here.
        /// </summary>
        public DTO_LOGIN_USER_INFO User
        {
            get
            {
                if (_user == null)
                {
                    _user = UserSession.UserContext.GetLoginUser();
                }
                return _user;
            }
        }

        private Service.Common.EFEx.UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork;
        /// <summary>
        /// Resolved on first access from the work context rather than in InitUnity, so the wrapper
        /// is only created when a caller needs it.
        /// </summary>
        private Service.Common.EFEx.UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> UnitOfWork
        {
            get
            {
                if (unitOfWork == null)
                {
                    unitOfWork = _unity.Resolve<Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext>>();
                }
                return unitOfWork;
            }
        }

        /// <summary>
        /// Set by the setting-driven path to the failures the shipping wave service reported for
        /// the wave it processed most recently.
        /// </summary>
        public List<SyncResult> FailResults { get; private set; }

        /// <summary>
        /// Fills the model with the common helper using this work context, then with the base
        /// service, in that order.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            Service.Common.CommonMethod.AutoFillModelData(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// The first free stockup line id of the shipping order, for lines split off the stockup of
        /// one of its order lines: one above the highest id stored or added in this unit of work.
        /// </summary>
        private decimal getstockupDetailLineid(string shippingOrderId, decimal orderLineId)
        {
            // Highest line id already saved for the shipping order; the nullable cast makes Max
            // yield null when there are no rows, which becomes 0.
            var stored = _repo.GetQueryableByQuery<shipping_stockup_detail>(q => q.SHIPPING_ORDER_ID == shippingOrderId, true).Select(s => (decimal?)s.LINE_ID).Max() ?? 0;
            // Lines added to the context but not yet saved are only visible through Local, so they
            // are checked too, to avoid handing out the same id twice before saving. For example,
            // a saved maximum of 4 and a pending maximum of 6 give 7, and no lines at all give 1.
            var added = _unitofWork.DataContext.shipping_stockup_detail.Local.Where(s => s.SHIPPING_ORDER_ID == shippingOrderId).Select(s => (decimal?)s.LINE_ID).Max() ?? 0;
            return Math.Max(stored, added) + 1;
        }

        /// <summary>
        /// All collaborators are resolved here, at construction, from the single context passed in.
        /// </summary>
        public WaveStockupService(IWmsWorkContext unity)
        {
            _unity = unity;
            InitUnity();
        }

        /// <summary>
        /// 初始化Unity的各种属性
        /// </summary>
        private void InitUnity()
        {
            _baseService = _unity.Resolve<BaseService>();
            _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            _repo = _unity.Resolve<CrudRepositoryBase>();
            _baseDataEx= _unity.Resolve<BaseDataServiceEx>();
            _genService = _unity.Resolve<NextNumGenService>();
            _outboundService = _unity.Resolve<OutboundInfoService>();
            _commonMethod = _unity.Resolve<Outbound.OutboundCommonMethod>();
            _function = _unity.Resolve<Outbound.OutboundFunction>();
            _invfunction = _unity.Resolve<Inv.InvFunction>();
            _ruleService = _unity.Resolve<DistributeRuleService>();
            _invInfService = _unity.Resolve<InvInfoService>();
            _handler = _unity.Resolve<Outbound.WaveStockupDetailHandler>();
        }

        model.wave _wave;
        List<model.wave_detail> _waveDetails;
        model.wave_template _waveTemplate;

        #region 波次备货
        /// <param name="wh">只有单仓出库配置调用会传递这个值过来，可以避免查配置表</param>
        public PartSuccessDTO WaveAutoStockup(string waveId, WHConfigQueryDTO wh = null)
        {
            // Delegates to the list overload so the same lock, path choice and whole-cancel step
            // apply to a single wave.
            var rs = WaveAutoStockup(new List<string> { waveId }, wh);
            // Any "N" row, including one from the whole-cancel step, becomes a BusinessException
            // carrying its message, so a caller gets either an exception or a result with no hard
            // failures.
            var n = rs.FirstOrDefault(n => n.IS_OK == "N");
            if (n != null)
            {
                throw new BusinessException(n.ERROR_MSG);
            }
            // Only rows that succeeded but still carry an error code are returned as partial
            // failures; plain successes are dropped.
            return new PartSuccessDTO { FailResults = rs.Where(n => n.IS_OK == "Y" && !string.IsNullOrEmpty(n.ERROR_MSG_CODE)).ToList() };
        }

        public List<SyncResult> WaveAutoStockup(List<string> Waveids, WHConfigQueryDTO wh = null)
        {
            // The setting is registered in the cache before it is read; a missing setting or any
            // value other than "Y" keeps the template-based path.
            var cs = this._unity.Resolve<CacheSysSetting>();
            cs.Register(null, "SYS-Metro-10001");
            var setting = cs.GetSetting("SYS-Metro-10001");//以发货单为单位增加备货逻辑
            var useNewWay = setting != null && "Y".Equals(setting.VALUE);
            List<SyncResult> rt = null;//返回结果
            //以这个key为锁，保证在3600000毫秒内所有波次备货数据有强一致性
            using var lck = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(operation: "WaveStockup");
            lck.SetWhId(CommonMethod.GetWhGid(this._unity));
            lck.SetExpireTime(3600000);
            lck.Lock();
            try
            {
                // Blocks stock-up while a replenishment run holds the shared cache, retrying as
                // the RetyThreeTimes condition allows; the cache handle is disposed right after
                // this check, before any stock-up work starts.
                using (var replenishmentCache = FunctionStatusProxyService.QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<ReplenishmentOperationDesc>("ProcessingReplenishment"))
                {
                    replenishmentCache.SetWhId(CommonMethod.GetWhGid(this._unity));
                    replenishmentCache.MakesureNoUsing(FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                }
                if (useNewWay)
                {
                    rt = WaveAutoStockupNew(Waveids);
                }
                else { 
                    rt = WaveAutoStockup2(Waveids, wh);
                }

                // A separate outbound service instance is resolved for the whole-cancel step, and
                // its rows are appended after the stock-up rows for the same wave ids.
                var _outboundService2 = _unity.Resolve<OutboundInfoService>();
                rt.AddRange(_outboundService2.WholoeCancelStockup("", null, Waveids));
            }
            catch (Exception ex)
            {
                // Logging is wrapped so that a failure to serialize or write the exception cannot
                // replace the original error, which is rethrown unchanged.
                try
                {
                    Quantum.FrameWorkCore.Log.LogEx.LogInfo("自动波次备货失败" + Waveids.Plain() + ":" + ex.JsonSerializer(false));
                }
                catch (Exception e)
                {
                    Quantum.FrameWorkCore.Log.LogEx.LogDebug(e.Message);
                }
                throw;
            }
            return rt;
        }

        /// <summary>
        /// 新逻辑
        /// </summary>
        private List<SyncResult> WaveAutoStockupNew(List<string> waveids)
        {
            // Turns off automatic change detection on the shared context, which speeds bulk
            // tracking; changes to tracked entities are then only seen once change detection is
            // run explicitly.
            this._unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

            List<SyncResult> rt = new List<SyncResult>();
            if (waveids != null && waveids.Count > 0)
            {
                List<string> goTasks=new List<string>();
                var service = this._unity.Resolve<IShippingWaveService>();
                for (int i = 0; i < waveids.Count; i++)
                {
                    var waveId = waveids[i];
                    try
                    {
                        // The options are set again before every wave because the same service
                        // instance is reused across the loop.
                        service.SetOptions(this._options);
                        service.Stockup(waveId);
                        // FailResults is overwritten for each wave, so after the loop it holds
                        // only the last wave's failures; a null or empty list yields one "Y" row
                        // for the wave.
                        this.FailResults = service.FailResults;
                        if (this.FailResults == null || this.FailResults.Count == 0)
                        {
                            rt.Add(new SyncResult()
                            {
                                WH_ID = "",
                                DATA_ID = waveId,
                                DATA_LINE_ID = "",
                                IS_OK = "Y"
                            });
                        }
                        else
                        {
                            rt.AddRange(this.FailResults);
                        }
                        // A wave is queued for the completion message whenever Stockup returns
                        // without throwing, even if it reported failures.
                        goTasks.Add(waveId);
                    }
                    catch (Exception ex)
                    {
                        // An exception stops only the current wave. It is logged and recorded as
                        // an "N" row with the exception message, and the loop moves on to the next
                        // wave.
                        try
                        {
                            Quantum.FrameWorkCore.Log.LogEx.LogInfo("生成波次备货任务失败" + waveId + ":" + ex.JsonSerializer(false));
                        }
                        catch (Exception e)
                        {
                            Quantum.FrameWorkCore.Log.LogEx.LogDebug(e.Message);
                        }

                        rt.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = waveId,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = ex.Message,
                        });
                    }
                }
                // Messages are sent on a background task carrying the warehouse context, so the
                // caller does not wait for them and a failure there does not alter the returned
                // rows.
                if (goTasks.Count > 0)
                {
                    var task = new TaskContextWithWh(this._unity);
                    task.RunAsync((ids,taskUnity) =>
                    {
                        // The task context is set first so that the helpers reading the user,
                        // session and warehouse find them on the background thread.
                        task.SetTaskContext();
                        Context.GetCurrentWorkContxt<IWmsWorkContext>();
                        foreach (string waveId in ids as IEnumerable<string>)
                        {
                            SendWaveStockupedMessage(taskUnity, waveId);
                        }
                    }, goTasks);
                }
            }
            return rt;
        }
        /// <summary>
        /// 发送波次备货完成消息
        /// </summary>
        /// <param name="waveId"></param>
        private void SendWaveStockupedMessage(IWmsWorkContext unity, string waveId)
        {
            // User, session id and warehouse id come from the current context, which is why the
            // background task sets that context before calling here.
            var user = Service.Common.Utility.GetLoginUser();
            var sessionId = Service.Common.Utility.GetUserSessionID();
            var whGid = Service.Common.CommonMethod.GetWhGid(unity);
            // Records a WMS event for the wave, with a JSON payload of WaveId and WhGid, and also
            // passes the warehouse id, the wave id and the warehouse.
            Service.Tools.MessageTool.SaveEventLog(
                "WMS",
                "波次单备货",
                new { WaveId = waveId, WhGid = whGid }.JsonSerializer(false),
                user,
                sessionId,
                null,
                null,
                whGid,
                waveId,
                Service.Common.CommonMethod.GetWh(unity),
                false,
                false);
        }
        /// <summary>
        /// 原备货逻辑
        /// </summary>
        /// <param name="Waveids"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<SyncResult> WaveAutoStockup2(List<string> Waveids, WHConfigQueryDTO wh = null)
        {
            DTO_LOGIN_USER_INFO user = UserSession.UserContext.GetLoginUser();
            // Same change-detection setting as the other path, applied to the shared context
            // before any wave is read.
            this._unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

            List<SyncResult> rt = new List<SyncResult>();
            try
            {
                if (Waveids != null && Waveids.Count > 0)
                {
                    for (int i = 0; i < Waveids.Count; i++)
                    {
                        string waveid = Waveids[i];
                        wave _w = _repo.GetByID<model.wave>(waveid);
                        if (_w != null)
                        {
                            // A closed wave yields an "N" row with a localized message and is
                            // skipped.
                            if (_w.WAVE_STATUS_SC == SCM.WMS7.DTO.Enum.CommonStatus.Closed.ToString())
                            {
                                rt.Add(new SyncResult()
                                {
                                    WH_ID = "",
                                    DATA_ID = waveid,
                                    DATA_LINE_ID = "",
                                    IS_OK = "N",
                                    ERROR_MSG = C.R("Outbound_000494")
                                });
                                continue;
                            }
                        }
                        //波次备货
                        model.wave_template wte = _repo.GetByID<model.wave_template>(_w.WAVE_TEMPLATE_ID);//获取波次模版

                        // A template with a non-empty ROW_VERSION takes precedence over
                        // WAVE_STOCKUP_MODE: its allocation and rotation rules are applied and all
                        // shipping orders of the wave are stocked up in one call.
                        if (wte != null && !string.IsNullOrEmpty(wte.ROW_VERSION))
                        {
                            //按业务模式进行备货
                            List<string> shippingid = _repo.GetByQuery<wave_detail>(s => s.WAVE_ID == waveid, isContainEntityTypeKey: true, isNoTracking: false).Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                            if (!string.IsNullOrEmpty(wte.ROW_VERSION))
                            {
                                // Set on the shared outbound service just before AutoStockup, so
                                // the template's allocation and rotation rules drive this wave's
                                // stock-up.
                                _outboundService.AssignAllocateRuleId = wte.ALLOCATED_RULE_ID;
                                _outboundService.SetRotationRuleId(wte.ROTATION_RULE);
                            }
                            rt.AddRange(_outboundService.AutoStockup(string.Join(",", shippingid), wh, "WAVE", false));
                        }
                        else if (wte != null && !string.IsNullOrEmpty(wte.WAVE_STOCKUP_MODE))
                        {
                            // STORE mode hands the wave to the store routine. ORDER mode stocks up
                            // the wave's distinct shipping orders without setting the template's
                            // rules. Any other mode, or a missing template, adds no row for the
                            // wave.
                            if (wte.WAVE_STOCKUP_MODE == "STORE")
                            {
                                rt.AddRange(ExcWaveAutoDisStockup(waveid, wte, wh));
                            }
                            else if (wte.WAVE_STOCKUP_MODE == "ORDER")
                            {
                                List<string> shippingid = _repo.GetByQuery<wave_detail>(s => s.WAVE_ID == waveid, isContainEntityTypeKey: true, isNoTracking: false).Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                                rt.AddRange(_outboundService.AutoStockup(string.Join(",", shippingid), wh, "WAVE", false));
                            }
                        }
                    }
                    // If no wave produced any row, one "N" row covering all the ids, joined with
                    // commas, is returned.
                    if (rt.Count == 0)
                    {
                        rt.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = string.Join(",", Waveids),
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = C.R("Outbound_000523")
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop. Rows already collected are kept, one "N" row for all
                // the wave ids is added with the exception message, and the error is logged
                // instead of rethrown.
                rt.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = string.Join(",", Waveids),
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("Outbound_000512") + ":" + ex.Message,
                });
                LogEx.LogError(ex);
            }
            return rt;
        }
        #endregion
    }
}
