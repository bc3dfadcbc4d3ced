/*
 * Creates maintenance execution orders from active maintenance plans for each requested owner, as
 * a scheduled job on the current warehouse. Handle pages through plans matching the request's plan
 * ids, date window and status 20. It loads the existing orders for each page's plans and owners,
 * then asks IsCreateMaintenanceOrder whether each plan and owner pair is due. That check picks one
 * period from the plan, and GetNextDate adds it to the last order's MAINTENANCE_DATE in the unit
 * named by MAINTENANCE_PERIOD_SET. A due pair gets an order built from the plan, then the plan's
 * details under the new order id.
 */
using AutoMapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.JobService
{
    /// <summary>
    /// 自动生产养护执行单
    /// </summary>
    public class AutoCreateMaintenanceOrderService : BaseJobService<GenMaintenanceOrderDTO>
    {
        public AutoCreateMaintenanceOrderService(IWmsWorkContext unityContainer) : base(unityContainer)
        {
            // The warehouse is resolved once here and is used only to label the start and end log
            // lines.
            wareHouse = CommonMethod.GetWh(unityContainer);
            _maintenancePlanService = unityContainer.Resolve<IMaintenancePlanService>();
            _maintenanceOrderAppService = unityContainer.Resolve<MaintenanceOrderAppService>();
            _maintenanceOrderService = unityContainer.Resolve<IMaintenanceOrderService>();
        }

        WHConfigQueryDTO wareHouse;
        IMaintenancePlanService _maintenancePlanService;
        MaintenanceOrderAppService _maintenanceOrderAppService;
        IMaintenanceOrderService _maintenanceOrderService;
        protected override void Handle()
        {
            // Owners come from a comma list with empty entries dropped; an empty list means no
            // pair is ever checked, so nothing is created.
            var ownerIds = request.OWNER_ID.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            try
            {
                LogEx.LogInfo($"仓库:{wareHouse.WH_GID}按养护计划自动生成养护执行单开始");
                int currentPage = 1;
                while (true)
                {
                    var searchParameters = BuildMaintenancePlanSearchParameters(currentPage);
                    var plans = SearchMaintenancePlans(searchParameters);
                    if (plans.Any())
                    {
                        var planIds = plans.Select(a => a.MAINTENANCE_PLAN_ID).Distinct().ToList();
                        // Existing orders are fetched once per page for all of that page's plans
                        // and owners, then matched in memory for each pair.
                        var lastOrders = SearchMaintenanceOrders(planIds, ownerIds);
                        foreach (var planId in planIds)
                        {
                            foreach (var owner in ownerIds)
                            {
                                var order = lastOrders.FirstOrDefault(a => a.OWNER_ID == owner && a.MAINTENANCE_PLAN_ID == planId);
                                var plan = plans.First(a => a.MAINTENANCE_PLAN_ID == planId);
                                var needCreateMaintenanceOrder = IsCreateMaintenanceOrder(plan, order);
                                string nowOrderId = order?.MAINTENANCE_ORDER_ID;
                                if (needCreateMaintenanceOrder)
                                {
                                    unitOfWorkWarp.ResetCommit();
                                    // The order must be created first because its returned id is
                                    // what the detail rows are attached to on the next line.
                                    nowOrderId = CreateMaintenanceOrder(GenerateOrderEditDto(plan, owner));
                                    CreateMaintenanceOrderDetail(plan.MAINTENANCE_PLAN_ID, nowOrderId);
                                }
                            }
                        }
                    }

                    // A short page is the last one: with page size 500 and 1200 matching plans,
                    // pages 1 and 2 return 500 each and page 3 returns 200, so the loop stops;
                    // with exactly 1000 plans, an empty third page ends it.
                    if (plans.Count < searchParameters.PageInfo.PageSize)
                    {
                        break;
                    }
                    currentPage++;
                }

                LogEx.LogInfo($"仓库:{wareHouse.WH_GID}按养护计划自动生成养护执行单开始结束");
            }
            catch (Exception e)
            {
                // Any exception ends the whole run, including later pages and pairs, and only its
                // message is written, at info level.
                LogEx.LogInfo(e.Message);
            }
        }

        private SearchParameters BuildMaintenancePlanSearchParameters(int currentPage)
        {
            SearchParameters search = new SearchParameters();
            // The page size comes from EXCUTE_MAX_DATA_VOLUME and falls back to 500 when it is
            // empty or not an integer, so "abc" gives 500 and "200" gives 200.
            var isSuccess = int.TryParse(request.EXCUTE_MAX_DATA_VOLUME, out var size);
            if (string.IsNullOrEmpty(request.EXCUTE_MAX_DATA_VOLUME) || !isSuccess)
            {
                size = 500;
            }
            search.PageInfo.PageSize = size;
            search.PageInfo.CurrentPage = currentPage;
            search.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "MAINTENANCE_PLAN_ID",
                Method = QueryMethod.Contains,
                Value = request.MAINTENANCE_PLAN_ID.Split(",").ToList()
            });
            search.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "MP_EFFECTIVE_DATE",
                Method = QueryMethod.GreaterThanEquals,
                Value = DateTime.Now
            });
            search.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "MP_EXPIRY_DATE",
                Method = QueryMethod.LessThanEquals,
                Value = DateTime.Now
            });
            search.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "MP_STATUS_SC",
                Method = QueryMethod.Equals,
                Value = 20
            });
            return search;
        }

        private List<MaintenancePlanQueryDTO> SearchMaintenancePlans(SearchParameters searchParameters)
        {
            return WmsAutoMapper.Mapper.Map<List<maintenance_plan>, List<MaintenancePlanQueryDTO>>(
                this._maintenancePlanService.Search(searchParameters));
        }

        private List<MaintenanceOrderQueryDTO> SearchMaintenanceOrders(List<string> planIds, List<string> ownerIds)
        {
            return WmsAutoMapper.Mapper.Map<List<maintenance_order>, List<MaintenanceOrderQueryDTO>>(
                this._maintenanceOrderAppService.SearchMaintenanceOrdersByPlan(planIds, ownerIds)
            );
        }

        private string CreateMaintenanceOrder(MaintenanceOrderEditDTO order)
        {
            return _maintenanceOrderService.Create(order);
        }

        private void CreateMaintenanceOrderDetail(string planId, string orderId)
        {
            _maintenanceOrderAppService.CreateMaintenanceOrderDetail(planId, orderId);
        }

        private MaintenanceOrderEditDTO GenerateOrderEditDto(MaintenancePlanQueryDTO plan, string ownerId)
        {
            // The order is dated now and marked with generate type 20, and the plan's
            // MP_GEN_DIMENSION_SC is converted with Convert.ToInt32.
            return new MaintenanceOrderEditDTO()
            {
                OWNER_ID = ownerId,
                MAINTENANCE_PLAN_ID = plan.MAINTENANCE_PLAN_ID,
                MAINTENANCE_PLAN_NAME = plan.MAINTENANCE_PLAN_NAME,
                MAINTENANCE_DATE = DateTime.Now,
                MAINTENANCE_DIMENSION = plan.MAINTENANCE_DIMENSION,
                MAINTENANCE_ITEM = plan.MAINTENANCE_ITEM,
                MO_GENERATE_TYPE_SC = 20,
                MP_GEN_DIMENSION_SC = Convert.ToInt32(plan.MP_GEN_DIMENSION_SC)
            };
        }

        private bool IsCreateMaintenanceOrder(MaintenancePlanQueryDTO plan, MaintenanceOrderQueryDTO order)
        {
            var needCreateMaintenanceOrder = false;
            // 之前作业单不存在
            if (order is null)
            {
                return true;
            }
            // 没有维护三个时间间隔
            if ((plan.GENERAL_MAINTENANCE_PERIOD ?? 0) == 0 && (plan.MAJOR_MAINTENANCE_PERIOD ?? 0) == 0 && (plan.APPROACHING_EXPIRY_DATE ?? 0) == 0)
            {
                return true;
            }
            // 特殊养护设置间隔
            decimal? period = plan.GENERAL_MAINTENANCE_PERIOD;
            // The default is GENERAL_MAINTENANCE_PERIOD, replaced by MAJOR when
            // SPECIAL_MAINTENANCE_SET is exactly "10" and by APPROACHING_EXPIRY_DATE when it is
            // exactly "20".
            if (plan.SPECIAL_MAINTENANCE_SET == "10")
            {
                period = plan.MAJOR_MAINTENANCE_PERIOD;
            }
            if (plan.SPECIAL_MAINTENANCE_SET == "20")
            {
                period = plan.APPROACHING_EXPIRY_DATE;
            }
            // 如果同时设置了多个特殊养护 取三个时间间隔中的最小值
            if (!string.IsNullOrEmpty(plan.SPECIAL_MAINTENANCE_SET)
                && plan.SPECIAL_MAINTENANCE_SET.Split(',', StringSplitOptions.RemoveEmptyEntries).Count() > 1)
            {
                // With two or more entries, the smallest of all three periods is used, nulls
                // counting as 0, so GENERAL 30, MAJOR 10, APPROACHING null and a set of "10,20"
                // give 0.
                var periodList = new List<decimal>()
                {
                     plan.GENERAL_MAINTENANCE_PERIOD ?? 0,
                     plan.MAJOR_MAINTENANCE_PERIOD ?? 0,
                     plan.APPROACHING_EXPIRY_DATE ?? 0
                };
                period = periodList.Min();
            }
            // 判断养护计划的间隔时间与上次的做作业单主间隔时间做比较
            var planLastOrderNormalDate = GetNextDate(plan, period ?? 0, order);
            // An order is due only once today is strictly past the next date: a last order on day
            // 0 with period 7 in days gives day 7, so day 8 and later create one and day 7 does
            // not.
            if (DateTime.Now.Date > planLastOrderNormalDate.Date)
            {
                return true;
            }
            return needCreateMaintenanceOrder;
        }

        private DateTime GetNextDate(MaintenancePlanQueryDTO plan, decimal period, MaintenanceOrderQueryDTO order)
        {
            // If MAINTENANCE_PERIOD_SET matches no case, the result stays now, whose date is never
            // before today, so no order is due.
            var normalDate = DateTime.Now;
            // A missing MAINTENANCE_DATE on the previous order throws here, and Handle catches it
            // and ends the run.
            var maintenanceDate = order.MAINTENANCE_DATE.Value;
            // Convert.ToInt32 rounds a fractional period to the nearest integer with halves to
            // even, so 2.5 becomes 2 and 3.5 becomes 4.
            var periodInt = Convert.ToInt32(period);
            // The units are 10 days, 20 weeks, 30 months, 40 quarters of 3 months, 50 half years
            // of 6 months and 60 years, so period 2 under 40 adds 6 months.
            switch (plan.MAINTENANCE_PERIOD_SET)
            {
                case "10":
                    normalDate = maintenanceDate.AddDays(periodInt);
                    break;
                case "20":
                    normalDate = maintenanceDate.AddDays(periodInt * 7);
                    break;
                case "30":
                    normalDate = maintenanceDate.AddMonths(periodInt);
                    break;
                case "40":
                    normalDate = maintenanceDate.AddMonths(periodInt * 3);
                    break;
                case "50":
                    normalDate = maintenanceDate.AddMonths(periodInt * 6);
                    break;
                case "60":
                    normalDate = maintenanceDate.AddYears(periodInt);
                    break;
            }
            return normalDate;
        }
    }
}
