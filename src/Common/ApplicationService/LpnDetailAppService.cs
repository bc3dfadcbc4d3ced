/*
 * Imports LPN detail records keyed by case ID and splits them into creations and edits against
 * stored rows. ImportLpnDetail rejects records whose case ID is empty or repeated, and loads
 * stored rows in the new or received status. It sends records whose case ID has such a row to
 * EditLpnDetail, after copying the row's GUID, and the rest to CreateLpnDetail. Before that it
 * warms the owner and SKU cache and hands the loaded rows to the shared detail service. Create and
 * edit each lock every case ID, run each record with its own error capture, and commit once at the
 * end.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public partial class LpnDetailAppService : AppServiceBase
    {
        public LpnDetailAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            // Resolves the repository and the detail service up front; the detail service can
            // still be resolved again later by GetIInvLpnDetailService.
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this._iInvLpnDetailService = unity.Resolve<IInvLpnDetailService>();
        }

        private CrudRepositoryBase repo;
        private IInvLpnDetailService _iInvLpnDetailService;

        /// <summary>The LPN detail service of this request, resolved when not yet held.</summary>
        private IInvLpnDetailService GetIInvLpnDetailService()
        {
            return _iInvLpnDetailService ?? (_iInvLpnDetailService = Unity.Resolve<IInvLpnDetailService>());
        }


        /// <summary>
        /// Returns one result per record: failures carry the record and a message, while successes
        /// from create and edit carry only IS_OK "Y".
        /// </summary>
        public List<SyncResult> ImportLpnDetail(List<LpnDetailEditDTO> details)
        {
            // The elapsed times logged below are all measured from this one start, so each logged
            // figure is cumulative, not the time of its own step.
            DateTime now = DateTime.Now;

            LogEx.LogInfo($"ImportLpnDetail--开始时间{now}");

            var result = new List<SyncResult>();

            var caseId = string.Empty;
            var caseIds = details.Where(n => !string.IsNullOrEmpty(n.CASE_ID)).Select(n => n.CASE_ID).Distinct().ToList();
            var status = new List<int> { EnumExtensions.Ordinal(LpnDetailStatus.新增), EnumExtensions.Ordinal(LpnDetailStatus.收货) };
            // Only stored rows in the new or received status count as existing, so a case ID whose
            // row is in any other status goes to creation.
            var existDetails = repo.GetByQuery<lpn_detail>(n => caseIds.Contains(n.CASE_ID) && status.Contains(n.STATUS));

            var newList = new List<LpnDetailEditDTO>();
            var editList = new List<LpnDetailEditDTO>();

            // Null case IDs group under the empty key so they can be rejected together; for
            // example the IDs "C1", "C1", "C2" give two duplicate errors for C1, and only C2 goes
            // on.
            foreach (var item in details.GroupBy(n => n.CASE_ID ?? string.Empty).ToDictionary(n => n.Key, n => n.ToList()))
            {
                caseId = item.Key;

                if (string.IsNullOrEmpty(caseId))
                {
                    foreach (var error in item.Value)
                    {
                        result.Add(new SyncResult { IS_OK = "N", DATA = error, ERROR_MSG = "箱号不能为空" });
                    }
                    continue;
                }
                else if (item.Value.Count > 1)
                {
                    foreach (var error in item.Value)
                    {
                        result.Add(new SyncResult { IS_OK = "N", DATA = error, ERROR_MSG = "箱号重复" });
                    }
                    continue;
                }

                // The stored row's GUID is copied onto the incoming record and its status is reset
                // to new, so the edit targets that row.
                if (existDetails.Any(n => n.CASE_ID == caseId))
                {
                    item.Value.ForEach(n =>
                    {
                        n.GUID = existDetails.First(a => a.CASE_ID == caseId).GUID;
                        n.STATUS = EnumExtensions.Ordinal(LpnDetailStatus.新增);
                    });

                    editList.AddRange(item.Value);

                    continue;
                }

                item.Value.ForEach(n =>
                {
                    n.STATUS = EnumExtensions.Ordinal(LpnDetailStatus.新增);
                });

                newList.AddRange(item.Value);
            }

            LogEx.LogInfo($"ImportLpnDetail--check耗时{(DateTime.Now - now).TotalMilliseconds}ms");

            // Owners and SKUs come from every input record that has an owner, including ones already rejected above.
            var map = details.Where(n => n.OWNER_ID != null).GroupBy(n => n.OWNER_ID).ToDictionary(n => n.Key, n => n.Select(a => a.SKU_ID).Distinct().ToArray());

            var cacheOwnerInfo = this.Unity.Resolve<CacheOwnerInfo>();
            cacheOwnerInfo.AddOwners(map.Keys.ToArray());
            foreach (var item in map)
            {
                cacheOwnerInfo.AddSkus(item.Key, item.Value);
            }
            LogEx.LogInfo($"ImportLpnDetail--CacheOwnerInfo耗时{(DateTime.Now - now).TotalMilliseconds}ms");

            // The service must hold the preloaded rows before create and edit run, so these lines
            // stay ahead of the two calls below.
            GetIInvLpnDetailService();
            _iInvLpnDetailService.SetLpnDetail(existDetails);

            result.AddRange(CreateLpnDetail(newList));
            LogEx.LogInfo($"ImportLpnDetail--CreateLpnDetail耗时{(DateTime.Now - now).TotalMilliseconds}ms");

            result.AddRange(EditLpnDetail(editList));
            LogEx.LogInfo($"ImportLpnDetail--EditLpnDetail耗时{(DateTime.Now - now).TotalMilliseconds}ms");

            return result;
        }

        /// <summary>
        /// Records that fail one by one are reported in the result and do not stop the loop; an
        /// error outside that loop resets the unit of work and is rethrown.
        /// </summary>
        public List<SyncResult> CreateLpnDetail(List<LpnDetailEditDTO> details)
        {
            var result = new List<SyncResult>();

            GetIInvLpnDetailService();


            using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CreateLpnDetail"))
            {
                try
                {
                    quantumLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                    // Takes one lock per distinct case ID in the warehouse before any record is
                    // written.
                    foreach (var item in details.GroupBy(n => n.CASE_ID))
                    {
                        quantumLockManager.Init(orderId: item.Key);
                        quantumLockManager.Lock();
                    }
                    // The unit of work is set to prohibit commit before the loop, and the single
                    // Commit comes only after every record has been tried.
                    UnitOfWorkWrap.ProhibitCommit();

                    foreach (var item in details)
                    {
                        try
                        {

                            _iInvLpnDetailService.Create(item);
                            result.Add(new SyncResult { IS_OK = "Y" });
                        }
                        catch (Exception ex)
                        {
                            result.Add(new SyncResult { IS_OK = "N", DATA = item, ERROR_MSG = ex.Message });
                            LogExExt.LogFullException("创建箱码管理失败:", ex);
                        }
                    }
                    this.Commit();
                }
                catch (Exception ex)
                {
                    UnitOfWorkWrap.Reset();
                    LogEx.LogError(ex);
                    throw;
                }
            }

            return result;
        }

        /// <summary>
        /// Mirrors CreateLpnDetail under its own lock name, calling Edit on each record in place of
        /// Create.
        /// </summary>
        public List<SyncResult> EditLpnDetail(List<LpnDetailEditDTO> details)
        {
            var result = new List<SyncResult>();

            GetIInvLpnDetailService();


            using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("UpdateLpnDetail"))
            {
                try
                {
                    quantumLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                    foreach (var item in details.GroupBy(n => n.CASE_ID))
                    {
                        quantumLockManager.Init(orderId: item.Key);
                        quantumLockManager.Lock();
                    }
                    UnitOfWorkWrap.ProhibitCommit();

                    foreach (var item in details)
                    {
                        try
                        {

                            _iInvLpnDetailService.Edit(item);
                            result.Add(new SyncResult { IS_OK = "Y" });
                        }
                        catch (Exception ex)
                        {
                            result.Add(new SyncResult { IS_OK = "N", DATA = item, ERROR_MSG = ex.Message });
                            LogExExt.LogFullException("更新箱码管理失败:", ex);
                        }
                    }
                    this.Commit();
                }
                catch (Exception ex)
                {
                    UnitOfWorkWrap.Reset();
                    LogEx.LogError(ex);
                    throw;
                }
            }

            return result;
        }

    }
}
