/*
 * Runs automatic stock-up for waves by loading each wave and its template, then picking a strategy
 * from the template. One path sets a template-specified allocation and rotation rule and stocks
 * the wave's shipping orders through the outbound service. The others are store-first distribution
 * or plain per-order stock-up. Outcomes are returned as SyncResult rows, with IS_OK "Y" or "N".
 * The single-wave entry point turns the first "N" row into a BusinessException and passes
 * successes that carry an error code back as partial warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Base;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Enum;
using AutoMapper;
using SCM.Contract.WMS7.IService;
using Quantum.Framework.Core.Extension;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Main;
using SCM.WMS7.DTO.Api;
using SCM.WebUI.ViewModel;
using SCM.Infrastructure.IntegrationService.DTO;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework.Location.Service;
using SCM.WMS7.Service.IntegrationPointService;
using SCM.WMS7.DTO.NextNumGen;
using SCM.WMS7.DTO.Inv;
using SCM.RoleManage.DTO;
using Quantum.Framework.Files.FileHandle;
using SCM.WebUI.Services.File;
using SCM.WMS7.Service.ExternalRelServer;

namespace SCM.WMS7.Service
{
    public partial class WaveStockupService: BaseService, IWaveStockupService
    {
        /// <summary>
        /// Work context received by the constructor and passed to CommonMethod helpers such as
        /// AutoFillModelData.
        /// </summary>
        private IWmsWorkContext _unity;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private BaseService _baseService;
        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _repo;
        private DTO_LOGIN_USER_INFO _user;
        private NextNumGenService _genService;
        private OutboundInfoService _outboundService;
        private OutboundCommonMethod _commonMethod;
        private OutboundFunction _function;
        private InvFunction _invfunction;
        private DistributeRuleService _ruleService;
        private InvInfoService _invInfService;
        private WaveStockupOptions _options;
        private WaveStockupDetailHandler _handler;
        private wave _wave;
        private List<wave_detail> _waveDetails;
        private wave_template _waveTemplate;
        private wave_stockup_detail detail;
        private wave wave;
        private string waveId;

        /// <summary>
        /// 用户信息
        /// </summary>
        public DTO_LOGIN_USER_INFO User
        {
            get
            {
                // Loads the login user on first access and caches it in _user for every later
                // read.
                if (_user == null)
                {
                    _user = UserContext.GetLoginUser();
                }
                return _user;
            }
        }

        /// <summary>
        /// 备货失败的结果
        /// </summary>
        public List<SyncResult> FailResults { get; private set; }
        /// <summary>
        /// 自动填充字段和因子
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            // Fills the model from the work context first, then lets the base service apply its
            // own filling.
            CommonMethod.AutoFillModelData<T>(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }

        public WaveStockupService(IWmsWorkContext unity)
        {
            _unity = unity;
            InitUnity();
        }

        /// <summary>
        /// 波次单自动备货，有失败结果时抛出异常
        /// </summary>
        public PartSuccessDTO WaveAutoStockup(string waveId, WHConfigQueryDTO wh = null)
        {

            // Wraps the single ID in a list and reuses the list overload.
            var results = WaveAutoStockup(new List<string>() { waveId }, wh);

            // Only the first failed row is reported. For example, rows [N "a", N "b"] raise a
            // BusinessException with message "a".
            var failResult = results.FirstOrDefault(n => n.IS_OK == "N");

            if (failResult != null)
            {
                throw new BusinessException(failResult.ERROR_MSG);
            }
            else
            {
                // Successful rows that still carry an ERROR_MSG_CODE become warnings. For example,
                // [Y no code, Y code X] yields one FailResults entry.
                return new PartSuccessDTO
                {
                    FailResults = results.Where(n => n.IS_OK == "Y" && !string.IsNullOrEmpty(n.ERROR_MSG_CODE)).ToList()
                };
            }
        }

        private void SendWaveStockupedMessage(IWmsWorkContext unity, string waveId)
        {
            DTO_LOGIN_USER_INFO user = Utility.GetLoginUser();
            string sessionId = Utility.GetUserSessionID();
            string whId = CommonMethod.GetWhGid(unity);
            // Writes a "WMS" event log whose payload is the JSON object {waveId, whId}, together
            // with the current user, session and warehouse.
            MessageTool.SaveEventLog("WMS", "波次单备货", Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(new { waveId = waveId, whId = whId }), user, sessionId, null, null, whId, waveId, CommonMethod.GetWh(unity));
        }
        /// <summary>
        /// 波次单自动备货
        /// </summary>
        /// <param name="Waveids">波次单GID</param>
        /// <param name="wh">仓库</param>
        public List<SyncResult> WaveAutoStockup2(List<string> Waveids, WHConfigQueryDTO wh = null)
        {
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();

            // Turns off automatic change detection on the shared context for the whole batch.
            // Nothing in this method turns it back on, so tracked changes must be registered
            // explicitly.
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            var resultList = new List<SyncResult>();
            try
            {
                // A null or empty ID list returns an empty result list with no failure row.
                if (Waveids != null && Waveids.Count > 0)
                {
                    for (int i = 0; i < Waveids.Count; i++)
                    {
                        string waveid = Waveids[i];

                        // This local variable hides the class field of the same name, so the field
                        // is never changed here.
                        wave wave = _repo.GetByID<wave>(waveid);
                        // A closed wave produces a failure row with Outbound_000494 and is
                        // skipped. The loop then continues with the next ID.
                        if (wave != null && wave.WAVE_STATUS_SC == CommonStatus.Closed.ToString())
                        {
                            resultList.Add(new SyncResult
                            {
                                WH_ID = "",
                                DATA_ID = waveid,
                                DATA_LINE_ID = "",
                                IS_OK = "N",
                                ERROR_MSG = C.R("Outbound_000494")
                            });
                        }
                        else
                        {
                            var waveTemp = _repo.GetByID<wave_template>(wave.WAVE_TEMPLATE_ID); // 取发货备货规则
                            // A non-empty ROW_VERSION on the template selects the rule-override
                            // path ahead of any WAVE_STOCKUP_MODE.
                            if (waveTemp != null && !string.IsNullOrEmpty(waveTemp.ROW_VERSION))
                            {
                                // Collects the wave's distinct shipping order IDs, which are then
                                // passed as one comma-separated string.
                                var shipIdList = _repo.GetByQuery<wave_detail>(s => s.WAVE_ID == waveid, true).Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                                if (!string.IsNullOrEmpty(waveTemp.ROW_VERSION))//指定分配规则
                                {
                                    // These rules are stored on the shared _outboundService
                                    // instance, and nothing in this method resets them. They
                                    // therefore stay in effect for later waves in the same call,
                                    // including waves that take the ORDER path.
                                    _outboundService.AssignAllocateRuleId = waveTemp.ALLOCATED_RULE_ID;
                                    _outboundService.SetRotationRuleId(waveTemp.ROTATION_RULE);
                                }
                                resultList.AddRange(_outboundService.AutoStockup(string.Join(",", shipIdList), wh, "WAVE"));
                            }
                            else if (waveTemp != null && !string.IsNullOrEmpty(waveTemp.WAVE_STOCKUP_MODE))
                            {
                                // Store-priority mode hands the whole wave and its template to
                                // ExcWaveAutoDisStockup. Any WAVE_STOCKUP_MODE other than STORE or
                                // ORDER adds no rows for that wave.
                                if (waveTemp.WAVE_STOCKUP_MODE == "STORE")//门店优先备货规则
                                {
                                    resultList.AddRange(ExcWaveAutoDisStockup(waveid, waveTemp, wh));
                                }
                                else if (waveTemp.WAVE_STOCKUP_MODE == "ORDER")//订单原单备货
                                {
                                    // Order mode stocks the same distinct shipping orders without
                                    // setting any rule override.
                                    var shipIdList = _repo.GetByQuery<wave_detail>(s => s.WAVE_ID == waveid, true).Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                                    resultList.AddRange(_outboundService.AutoStockup(string.Join(",", shipIdList), wh, "WAVE"));
                                }
                            }
                        }
                    }

                    // If the IDs produced no rows at all, one failure row (Outbound_000523) is
                    // added with every ID joined by commas. For example, ["W1","W2"] gives DATA_ID
                    // "W1,W2".
                    if (resultList.Count == 0)
                    {
                        resultList.Add(new SyncResult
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
                // Any exception stops the remaining waves. The rows gathered so far are kept, and
                // one failure row is appended with Outbound_000512 and the exception message.
                resultList.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = string.Join(",", Waveids),
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("Outbound_000512") + ":" + ex.Message
                });

                Quantum.FrameWorkCore.Log.LogEx.LogError(ex);
            }

            return resultList;
        }
    }
}
