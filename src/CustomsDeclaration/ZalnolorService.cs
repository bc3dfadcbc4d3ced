/*
 * Serves warehouse wave queries and maintenance plan status changes over the EF repository and
 * unit-of-work wrappers passed in through the constructor. GetWaveList pages waves under the
 * caller's owner authority and adds case totals for each wave from its shipping order lines.
 * GetWaveSkuSummary rolls the shipping lines of one wave up by owner and SKU, with case counts
 * from each pack's level "3" quantity. UpdateMaintenancePlanStatus takes a lock per plan, checks
 * the status code, and then runs two batch updates, plan rows and then status rows, before a
 * single Commit.
 */
using Autofac;
using FluentFTP;
using FunctionStatusProxyService;
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.Framework.Core;
using Quantum.Framework.Core.Common;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.DTO.Api.Zalnolor;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Message;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.Temp;
using SCM.WMS7.DTO.User;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.OutSource;
using SCM.WMS7.Service.Warehouse;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Xml.Serialization;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class ZalnolorService : AppServiceBase
    {
        /// <summary>
        /// Read-side repository taken from the work context; both query methods read through it,
        /// while the maintenance updates go through UnitOfWorkWrap.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _repo;

        public ZalnolorService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this._repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
        }
        #region 公共方法
        /// <summary>
        /// Calls Utility.GetLoginUser on every access; the update methods copy UserID into a local
        /// once so their update expressions use a single value.
        /// </summary>
        private Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO LoginUser { get { return SCM.WMS7.Service.Common.Utility.GetLoginUser(); } }
        #endregion
        /// <summary>
        /// 查询Wave清单
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="wavestatus"></param>
        /// <param name="search">查询条件</param>
        /// <returns></returns>
        public List<ApiWaveQueryDTO> GetWaveList(string waveId, string wavestatus, Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search)
        {
            // Both filters accept comma-separated lists, so "W1,,W2" becomes an IN on ["W1","W2"]
            // because empty entries are dropped; a null or empty argument adds no filter.
            if (!String.IsNullOrEmpty(waveId))
            {
                List<string> waveIds = waveId.Split(new string[] { ",", }, StringSplitOptions.RemoveEmptyEntries).ToList();
                search.QueryModel.Items.Add(new ConditionItem() { Field = "WAVE_ID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.IN, Value = waveIds });
            }
            if (!String.IsNullOrEmpty(wavestatus))
            {
                List<string> statusIds = wavestatus.Split(new string[] { ",", }, StringSplitOptions.RemoveEmptyEntries).ToList();
                search.QueryModel.Items.Add(new ConditionItem() { Field = "WAVE_STATUS_SC", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.IN, Value = statusIds });
            }
            // Always appended, so the page holds only waves the current user may see through the
            // OWNER scope.
            search.QueryModel.Items.AddRange(Common.CommonMethod.GetUserAuthorityCondition(Unity, new string[] { UserAttachScopeEnum.OWNER.ToString() }));
            var waveResult = _repo.GetByPage<wave>(search).ToList();
            var waveIdList = waveResult.Select(a => a.WAVE_ID).ToList();
            // Loads the detail rows for every wave on the page in one call, before the emptiness
            // check below.
            var waveShippingList = _repo.GetByIDs<wave_detail>(s => s.WAVE_ID, waveIdList);
            if (waveResult.Any())
            {
                List<ApiWaveQueryDTO> waveList = WmsAutoMapper.Mapper.Map<List<wave>, List<ApiWaveQueryDTO>>(waveResult);
                foreach (var item in waveList)
                {
                    // Groups only this wave's detail rows by shipping order, so each shipping
                    // order is queried once even when the wave has several detail rows for it.
                    var waveShippingDict = waveShippingList.Where(a => a.WAVE_ID == ((WaveQueryDTO)item).WAVE_ID).GroupBy(s => s.SHIPPING_ORDER_ID).ToDictionary(s => s.Key, v => v.ToList());
                    if (waveShippingDict.Any())
                    {
                        // The totals are reset only when the wave has detail rows; otherwise they
                        // keep whatever the mapper set.
                        item.TOTAL_PICKED_CASE_QTY = 0;
                        item.ORDER_CASE_QTY = 0;
                        foreach (var waveShipping in waveShippingDict)
                        {
                            var showDetailList = _repo.GetByQuery<shipping_order_detail>(s => s.SHIPPING_ORDER_ID == waveShipping.Key, true);
                            if (showDetailList.Any())
                            {
                                var showDetailGroupList = showDetailList.GroupBy(r => new
                                {
                                    OWNER_ID = r.OWNER_ID,
                                    SKU_ID = r.SKU_ID,
                                });
                                var packID = showDetailList.Select(s => s.PACK_ID).Distinct();
                                // Only level "3" pack rows are read; the divisor below is the
                                // level 3 PACK_QTY, or 1 when a pack has no such row.
                                var packModel = _repo.GetByQuery<pack_detail>(p => packID.Contains(p.PACK_ID) && p.PACK_LEVEL == "3", true);
                                // The ?? applies to the whole sum, (PICKED_QTY + SHIPPED_QTY) ??
                                // 0, and each group divides by the pack of its first line.
                                // Example: picked 30 plus shipped 6 with PACK_QTY 12 adds 3, and
                                // the result is not floored.
                                item.TOTAL_PICKED_CASE_QTY += showDetailGroupList.Sum(s => s.Sum(p => (p.PICKED_QTY + p.SHIPPED_QTY ?? 0) / (packModel.Where(zz => zz.PACK_ID == s.FirstOrDefault()?.PACK_ID).FirstOrDefault()?.PACK_QTY ?? 1)));
                                // Remaining cases per line are floored before summing. Example:
                                // order 100 minus allocated 20, picked 30 and shipped 6 leaves 44,
                                // and 44 / 12 = 3.67 floors to 3.
                                item.ORDER_CASE_QTY += showDetailGroupList.Sum(s => s.Sum(p => Math.Floor((p.ORDER_QTY - p.ALLOCATED_QTY - p.PICKED_QTY - p.SHIPPED_QTY ?? 0) / (packModel.Where(zz => zz.PACK_ID == s.FirstOrDefault()?.PACK_ID).FirstOrDefault()?.PACK_QTY ?? 1))));
                            }
                        }
                    }
                }
                waveList = waveList.ToConvertValue<List<ApiWaveQueryDTO>>(true);//按配置，来进行转化
                return waveList;
            }
            // Returned when the page is empty, so callers get an empty list and never null.
            return new List<ApiWaveQueryDTO>();
        }
        /// <summary>
        /// 查询Wave SKU分配统计
        /// </summary>
        /// <param name="wavId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        public List<WaveSkuSummaryQueryDTO> GetWaveSkuSummary(string wavId, List<int> status, string skuId)
        {
            var packQty = 1;
            Expression<Func<v_shipping_detail_list, bool>> condition;
            // A null or empty status list means all order statuses of the wave are included.
            if (status == null || !status.Any())
            {
                condition = r => r.WAVE_ID == wavId;
            }
            else
            {
                condition = r => r.WAVE_ID == wavId && status.Contains(r.ORDER_STATUS_SC);
            }
            var waveDetail = _repo.GetByQuery<v_shipping_detail_list>(condition, true);
            if (!waveDetail.Any()) return new List<WaveSkuSummaryQueryDTO>();
            // One summary row is built for each owner and SKU pair; several shipping lines for the
            // same pair are added together.
            var waveSkuList = waveDetail.GroupBy(r => new { r.OWNER_ID, r.SKU_ID });

            List<WaveSkuSummaryQueryDTO> list = new List<WaveSkuSummaryQueryDTO>();
            var packId = waveDetail.Select(s => s.PACK_ID).Distinct().ToList();
            // Pack ratios for all packs in the wave are read in one query instead of once per SKU.
            var packModel = _repo.GetByQuery<pack_detail>(p => packId.Contains(p.PACK_ID) && p.PACK_LEVEL == "3", true).ToList();
            foreach (var item in waveSkuList)
            {
                // Name, unit and pack come from Min over the group, so one value is picked even
                // when lines differ. UOM_ID takes EA_UOM_ID, and PACK_QTY stays at the constant 1
                // whatever ratio is found below.
                var waveSku = new WaveSkuSummaryQueryDTO()
                {
                    OWNER_ID = item.Key.OWNER_ID,
                    SKU_ID = item.Key.SKU_ID,
                    SKU_NAME = item.Min(t => t.SKU_NAME),
                    ORDER_QTY = item.Sum(t => t.ORDER_QTY),
                    ALLOCATED_QTY = item.Sum(t => t.ALLOCATED_QTY),
                    PICKED_QTY = item.Sum(t => t.PICKED_QTY),
                    SHIPPED_QTY = item.Sum(t => t.SHIPPED_QTY),
                    UOM_ID = item.Min(t => t.EA_UOM_ID),
                    EA_UOM_ID = item.Min(t => t.EA_UOM_ID),
                    PACK_ID = item.Min(t => t.PACK_ID),
                    PACK_QTY = packQty,
                };
                //bom带出包装比
                var getpackQty = packModel.Where(s => s.PACK_ID == waveSku.PACK_ID)?.FirstOrDefault()?.PACK_QTY;
                // A level 3 PACK_QTY of 0 gives 0 cases and skips the division. Example: 25 picked
                // plus 5 shipped over a ratio of 12 is 2.5, which floors to 2.
                waveSku.PICK_CASE_QTY = getpackQty == 0 ? 0 : Math.Floor(CommonMethod.GetDecDivide(waveSku.PICKED_QTY + waveSku.SHIPPED_QTY, getpackQty));
                // Remaining cases are order minus allocated, picked and shipped quantity, over the
                // same ratio and floored the same way.
                waveSku.SURPLUS_PICK_CASE_QTY = getpackQty == 0 ? 0 : Math.Floor(CommonMethod.GetDecDivide(waveSku.ORDER_QTY - waveSku.ALLOCATED_QTY - waveSku.PICKED_QTY - waveSku.SHIPPED_QTY, getpackQty));
                list.Add(waveSku);
            }

            // Moves the first row whose SKU matches skuId to the front and keeps the order of the
            // other rows; the list is unchanged when no row matches.
            var targetSku = list.Find(m => m.SKU_ID == skuId);
            if (targetSku != null)
            {
                list.Remove(targetSku);
                list.Insert(0, targetSku);
            }
            return list;
        }
        #region 维护计划相关
        /// <summary>
        /// 维护计划启用
        /// </summary>
        /// <param name="maintenancePlanIds"></param>
        /// <param name="status"></param>
        public void UpdateMaintenancePlanStatus(List<string> maintenancePlanIds, int status)
        {
            // The proxy is created with NoWait, while each plan lock below retries three times.
            // The using block releases the locks when it ends, including when the status check
            // throws.
            using (var proxy = QuantumLockManagerProxy.GetQuantumLockManager("SolnoRenWcsPutWayNew", null, null, QuantumLockManagerProxy.LockCondition.NoWait))
            {
                // The warehouse id is set before any Init or Lock call, so the locks are scoped to
                // the current warehouse.
                proxy.SetWhId(CommonMethod.GetWhGid(Unity));
                foreach (var ld in maintenancePlanIds)
                {
                    // Each plan id is initialised and locked in turn, and all of them are held
                    // before any data is changed.
                    proxy.Init(ld, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                    proxy.Lock();
                }
                // The status must exist as a detail of the MaintenancePlanStatus system code;
                // otherwise a BusinessException with message Inv_000234 is thrown and nothing is
                // updated.
                if (new SysCodeSetting("MaintenancePlanStatus", Unity).GetDetail(status.ToString()) == null)
                {
                    throw new BusinessException(string.Format(C.R("Inv_000234"), status));

                }
                // Both batch updates sit between ProhibitCommit and this.Commit, so they reach the
                // database in one commit step.
                UnitOfWorkWrap.ProhibitCommit();
                UpdateMaintenancePlan(maintenancePlanIds, status);
                UpdateMaintenancePlanStateDiagram(maintenancePlanIds, status);
                this.Commit();
            }
        }
        /// <summary>
        /// Sets the new status on every plan in the id list and stamps the current user and time as
        /// the auditor.
        /// </summary>
        private void UpdateMaintenancePlan(List<string> maintenancePlanIds, int status)
        {
            string userId = LoginUser.UserID;
            UnitOfWorkWrap.BatchUpdate<maintenance_plan>(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel
            {
                Items = new List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem>()
                {
                    new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem(){Field="MAINTENANCE_PLAN_ID",Method=Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.IN,Value=maintenancePlanIds.ToArray() },
                }
            },
                 x => new maintenance_plan
                 {
                     MP_STATUS_SC = status,
                     AUDITED_BY = userId,
                     AUDITED_DATE = DateTime.Now
                 }
                );
        }
        /// <summary>
        /// Touches only status rows of these plans whose STATUS equals the new status. It gives
        /// begin and end execution time the same current time and records the current user as
        /// executor.
        /// </summary>
        private void UpdateMaintenancePlanStateDiagram(List<string> maintenancePlanIds, int status)
        {
            string userId = LoginUser.UserID;
            UnitOfWorkWrap.BatchUpdate<maintenance_plan_status>(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel
            {
                Items = new List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem>()
                {
                    new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem(){Field="MAINTENANCE_PLAN_ID",Method=Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.IN,Value=maintenancePlanIds.ToArray() },
                    new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem(){Field="STATUS",Method=Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.EqualTo,Value= status},
                }
            },
                 x => new maintenance_plan_status
                 {
                     EXECUTE_B_DATE = DateTime.Now,
                     EXECUTE_E_DATE = DateTime.Now,
                     EXECUTE_BY = userId,
                 }
                );
        }
        #endregion

    }
}
