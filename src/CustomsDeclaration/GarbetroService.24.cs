using AutoMapper;
using FluentFTP.Helpers;
using Quantum.Applications;
using Quantum.Applications.ConfigProvider;
using Quantum.Applications.Logging;
using Quantum.Applications.Logging.Loggers;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CustomCierCerCert;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EnumerableEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.FileEx;
using Quantum.FrameWorkCore.IocEx;
using Quantum.FrameWorkCore.LogEx;
using Quantum.FrameWorkCore.LogEx.Lib.Builder;
using Quantum.FrameWorkCore.ORMEx;
using Quantum.FrameWorkCore.ORMEx.Builder;
using Quantum.FrameWorkCore.Security.Common;
using Quantum.FrameWorkCore.Security.Common.Enum;
using Quantum.FrameWorkCore.Security.Encrpt;
using Quantum.FrameWorkCore.SerializeEx;
using Quantum.FrameWorkCore.SerializeEx.Protobuf.ProtoFormat;
using Quantum.FrameWorkCore.Threading.ServiceBlockingQueueEx;
using Quantum.FrameWorkCore.Threading.ServiceBlockingQueueEx.Model;
using Quantum.FrameWorkCore.Threading.ServiceBlockingQueueEx.Quartz;
using Quantum.FrameWorkCore.WebClient;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WorkFlow.ActivitiesLib;
using Quantum.FrameWorkCore.WorkFlow.ActivitiesLib.Activities;
using Quantum.FrameWorkCore.WorkFlow.ActivitiesLib.Extend;
using Quantum.FrameWorkCore.WorkFlow.ActivitiesLib.Variables;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.DataProxy;
using SCM.WMS7.Proxy.Interface;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Lot;
using SCM.WMS7.Service.Common.ORM.AdoOutboundSupport;
using SCM.WMS7.Service.Common.SupportEx;
using SCM.WMS7.Service.Common.UpdateLib;
using SCM.WMS7.Service.Common.WmsSession;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Printer;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Threading;
using System.Web;
using System.Xml.Serialization;
using static Quantum.FrameWorkCore.WebUI.C;
namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        //获取盘点单明细之生成库存盘点任务并分组
        private List<InvCountQueryDTOEX> InvcountDetailGroupTaskId2(List<inv_count> invCounts, List<inv_count_detail> invcountDetails, Dictionary<string, Tuple<v_inv_count_detail_by_user, LisenceRuleData>> taskByUserMap)
        {
            List<string> invCountRuleIds = invCounts.Select(p => p.INVCOUNT_RULE_ID).Distinct().ToList();
            var invCountRules = _repo.GetByQuery<inv_count_rule>(p => invCountRuleIds.Contains(p.INVCOUNT_RULE_ID), true);
            //返回的数据
            List<InvCountQueryDTOEX> lstres = new List<InvCountQueryDTOEX>();
            bool openTabPickupNonCaseable = CacheSysSetting.IsSettingSwitchOn(this._unity, "SYS-10189");
            // Grouping is two-level, by count then by task; each task group yields exactly one
            // DTO, built from the group's first line plus the task-wide status.
            foreach (var invcountItem in invcountDetails.GroupBy(n => n.INVCOUNT_ID))
            {
                // First throws if a detail's INVCOUNT_ID has no matching inv_count, so invCounts
                // must cover every id present in invcountDetails.
                inv_count currentInvCount = invCounts.First(n => n.INVCOUNT_ID == invcountItem.Key);
                //这里使用的是三级分组(盘点单 、盘点任务 、作业明细的库存状态)
                foreach (var taskGroup in invcountItem.GroupBy(n => n.INVCOUNT_TASK_ID))
                {
                    // Throws KeyNotFoundException if taskByUserMap has no entry for a task id, so
                    // the caller must supply one for every INVCOUNT_TASK_ID in invcountDetails.
                    var userAreaAndlisence = taskByUserMap[taskGroup.Key];
                    var taskZoneArea = userAreaAndlisence.Item1;
                    var taskRule = userAreaAndlisence.Item2;

                    var statusList = taskGroup.Select(n => n.INVCOUNT_STATUS_SC).Distinct().ToList();
                    int invCountTaskStatus = 10;
                    if (statusList.Count == 1)
                    {
                        invCountTaskStatus = statusList.First();
                    }
                    else
                    {
                        // When the task's lines carry more than one status, the task shows the
                        // highest status less 5, e.g. lines at 20 and 30 give 25; a single shared
                        // status is used as is.
                        invCountTaskStatus = statusList.Max(n => n) - 5;
                    }

                    inv_count_detail taskDetail = taskGroup.First();
                    InvCountQueryDTOEX dto = new InvCountQueryDTOEX();

                    dto.Extend(currentInvCount);
                    dto.ASSIGN_BY = taskDetail.ASSIGN_BY;
                    dto.ASSIGN_DATE = taskDetail.ASSIGN_DATE;
                    dto.INVCOUNT_ID = currentInvCount.INVCOUNT_ID;
                    dto.INVCOUNT_TASK_ID = taskGroup.Key;
                    dto.INVCOUNT_MODE_SC = currentInvCount.INVCOUNT_MODE_SC;
                    dto.INVCOUNT_MODE_CODE = _invcountMode.GetDetailName(currentInvCount.INVCOUNT_MODE_SC);
                    dto.INVCOUNT_RULE_ID = currentInvCount.INVCOUNT_RULE_ID;
                    dto.INVCOUNT_STATUS_SC = invCountTaskStatus;
                    dto.INVCOUNT_STATUS_DESCR = _InvcountStatus.GetDetailName(invCountTaskStatus.ToString());
                    // Only type code FST maps to the first label; every other code, including
                    // null, maps to the second.
                    dto.INVCOUNT_TYPE_CODE = _invcountDetailType == "FST" ? R("CustomsDeclaration_000090") : R("CustomsDeclaration_000091");
                    dto.INVCOUNT_TYPE_SC = currentInvCount.INVCOUNT_TYPE_SC;
                    dto.INVCOUNT_DATE = currentInvCount.INVCOUNT_DATE;
                    dto.OWNER_ID = currentInvCount.OWNER_ID;
                    // Stays null when the count's rule id matches no loaded inv_count_rule.
                    dto.TASK_GENERATION_DIMENSION = invCountRules.FirstOrDefault(p => p.INVCOUNT_RULE_ID == currentInvCount.INVCOUNT_RULE_ID)?.TASK_GENERATION_DIMENSION;

                    dto.TASK_ASSIGN_RULE_ID = taskRule.RULE_ID;
                    // Zero or missing sequence and priority sort last as 9999, so unset values
                    // never rank ahead of configured ones.
                    dto.AREA_GAIN_SEQ = taskZoneArea.AREA_GAIN_SEQ.GetValueOrDefault() > 0 ? taskZoneArea.AREA_GAIN_SEQ.GetValueOrDefault() : 9999;
                    dto.TASK_ASSIGN_PRIOR = taskRule.TASK_ASSIGN_PRIOR.GetValueOrDefault() > 0 ? taskRule.TASK_ASSIGN_PRIOR.GetValueOrDefault() : 9999;
                    dto.ZONE_ID = taskZoneArea.ZONE_ID;
                    dto.AREA_ID = taskZoneArea.AREA_ID;
                    dto.FROM_SKU_ID = taskDetail.SKU_ID;
                    dto.SKU_NAME = taskDetail.SKU_NAME;
                    dto.LINE_ID = taskDetail.LINE_ID;
                    dto.LOT_ATTR04 = taskDetail.LOT_ATTR04;
                    dto.LOT_ATTR05 = taskDetail.LOT_ATTR05;
                    dto.DEVICE_INTERACTIVE_TASK_ID = taskDetail.DEVICE_INTERACTIVE_TASK_ID;
                    if (!string.IsNullOrEmpty(dto.ASSIGN_BY))
                    {
                        // Any assigned task shows the current login user's name, whatever user id
                        // ASSIGN_BY holds.
                        dto.ASSIGN_NAME = this.LoginUser.UserName;
                    }
                    dto.FROM_LOC = taskDetail.LOC; //显示的当前任务的推荐库位
                    if (openTabPickupNonCaseable)
                    {
                        // The filter tests the value from GetRealString, but the raw LPN_ID is
                        // what gets kept and joined.
                        var lpnIds = taskGroup.Where(x => !string.IsNullOrWhiteSpace(CommonMethod.GetRealString(x.LPN_ID))).Select(x => x.LPN_ID).Distinct();
                        if (lpnIds.Any())
                        {
                            // With SYS-10189 on, FROM_LOC is overwritten by the distinct non-empty
                            // pallet positions of the task's LPNs, joined by commas; when no line
                            // has a real LPN, the recommended location from the first line stays.
                            var routeList = _repo.GetQueryableByQuery<lpn>(x => lpnIds.Contains(x.LPN_ID) && !string.IsNullOrEmpty(x.PALLET_POSITION), false)
                                .Select(x => x.PALLET_POSITION).Distinct().ToList();
                            dto.LPN_ID = string.Join(",", lpnIds);
                            dto.FROM_LOC = string.Join(",", routeList);
                        }
                    }
                    lstres.Add(dto);
                }
            }
            return lstres;
        }
        private List<DTOQueryUserInfo> GetUserInfoList(List<string> userIdList)
        {
            var lstSearchItems = new List<ConditionItem>();
            // Only active users ("Y") in the login user's TTID are returned, so unknown or
            // inactive ids simply drop out.
            lstSearchItems.Add(new ConditionItem() { Field = "UserID", Method = QueryMethod.Contains, Value = userIdList.ToArray() });
            lstSearchItems.Add(new ConditionItem() { Field = "TTID", Method = QueryMethod.EQ, Value = LoginUser.TTID });
            lstSearchItems.Add(new ConditionItem() { Field = "IsActive", Method = QueryMethod.EQ, Value = "Y" });
            // Page size 9999 caps the result; more users than that are not returned in one call.
            var paraSearchUser = CommonMethod.BuildSearchParameters(9999, lstSearchItems.ToArray());
            return SCMRoleManageClinet.GetInstance().SeachPageEntity(paraSearchUser);
        }

        public bool IsUpdateWave { get => isUpdateWave; set => isUpdateWave = value; }

        public void SetInvcountTaskParam(string invcountDetailType, string invcountId, string loc = null, InvCountScanPara scanInfo = null, string invCountTaskId = null, string ownerId = null, string skuId = null)
        {
            _invcountDetailType = invcountDetailType;
            _invcountId = invcountId;
            _loc = loc;
            _scanInfo = scanInfo;
            _invcountTaskId = invCountTaskId;
            _ownerId = ownerId;
            _skuId = skuId;
            // Cached task data and the count are cleared so that a new parameter set never reuses
            // results loaded for the previous one.
            _canInvCountTaskDatas = null;
            _invCount = null;
        }
        /// <summary>
        /// 拦截盘点任务
        /// </summary>
        public void LockInvCountTask()
        {
            //检查数据
            CheckInvcountDetail();
            // Checks run before any lock is taken, so a rejected request leaves no task locked.
            CheckInvCountTask();
            CheckMaxTaskCount();
            //拦截盘点任务
            using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("InvCountTask"))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                // Each distinct task id is locked once, even when many detail lines share it.
                var taskids = _canInvCountTaskDatas.Select(n => n.INVCOUNT_TASK_ID).Distinct().ToList();
                foreach (string taskid in taskids)
                {
                    quantumLockManager.Init(taskid);
                    quantumLockManager.Lock();
                }
                //分配盘点明细任务
                AssignInvCountTask();
            }
        }
        private void CheckInvcountDetail()
        {
            // Any() throws on a null list, so _canInvCountTaskDatas must be loaded before this
            // check runs.
            if (!_canInvCountTaskDatas.Any()) throw new BusinessException(R("CustomsDeclaration_000092"));
        }

        private void CheckMaxTaskCount()
        {
            var ruleDetail = _repo.Get<task_assign_rule_detail>(n => n.TASK_ASSIGN_RULE_ID == _taskAssignRuleId);
            // A missing rule detail or a MAX_TASK_COUNT of zero or less means no per-user limit.
            if ((ruleDetail != null) && ruleDetail.MAX_TASK_COUNT > 0)
            {
                var invCountStatus = new List<int>()
                {
                    SCM.WMS7.DTO.Enum.InvCountStatus.Recounted,
                    SCM.WMS7.DTO.Enum.InvCountStatus.Counted,
                    SCM.WMS7.DTO.Enum.InvCountStatus.Confirmed,
                    SCM.WMS7.DTO.Enum.InvCountStatus.Closed
                };

                // Counts the distinct tasks this user holds under the same rule whose lines are
                // not yet recounted, counted, confirmed or closed.
                var taskCounts = _repo.GetQueryableByQuery<inv_count_detail>(p => p.TASK_ASSIGN_RULE_ID == _taskAssignRuleId && p.ASSIGN_BY == LoginUser.UserID && !invCountStatus.Contains(p.INVCOUNT_STATUS_SC), false)
                    .Select(n => new { n.INVCOUNT_TASK_ID, n.INVCOUNT_ID }).Distinct().ToList();
                var countIds = taskCounts.Select(n => n.INVCOUNT_ID).Distinct().ToList();

                // Only the tasks whose count is not Closed are kept.
                var openCountIds = _repo.GetQueryableByQuery<inv_count>(p => countIds.Contains(p.INVCOUNT_ID) && p.INVCOUNT_STATUS_SC != SCM.WMS7.DTO.Enum.InvCountStatus.Closed, false)
                    .Select(p => p.INVCOUNT_ID).ToList();
                var taskIds = taskCounts.Where(n => openCountIds.Contains(n.INVCOUNT_ID)).Select(n => n.INVCOUNT_TASK_ID).Distinct().ToList();

                // Throws once the user already holds the limit, e.g. with a limit of 3 and 3 open
                // tasks the next lock is refused.
                if (taskIds.Count >= ruleDetail.MAX_TASK_COUNT)
                {
                    throw new BusinessException(R("CustomsDeclaration_000093!"));
                }
            }
        }
        private void AssignInvCountTask()
        {
            //更新盘点任务明细 领用人、领用日期
            foreach (var invcountDetail in _canInvCountTaskDatas)
            {
                // Every line of the lockable tasks is given the same user, time and rule, then all
                // are saved in a single commit.
                invcountDetail.ASSIGN_BY = LoginUser.UserID;
                invcountDetail.ASSIGN_DATE = DateTime.Now;
                invcountDetail.TASK_ASSIGN_RULE_ID = _taskAssignRuleId;
                _repo.Update(invcountDetail);
            }
            _unitofWork.Commit();
        }
#if CANNOT_COMPILE // called only by the uncalled AssignInvCountTaskByUser (GarbetroService.22); the CanInvCountTaskDatas it reads is written nowhere in the tree
        private void CheckInvCountTaskDatas()
        {
            if (CanInvCountTaskDatas == null)
            {
                throw new BusinessException(R("CustomsDeclaration_000003"));
            }
        }
#endif
    }
}
