/*
 * Reads and updates load orders for outbound shipping. The query methods map plan lines and count
 * or list the shipping containers on each load. When setting SYS-10125 is on, they also attach the
 * consolidation locations of containers still in review status. The check, total, status and VIN
 * methods read and write a shared _loadOrder, so SetLoadOrder must run before them, and
 * CheckExistOrder must run before CheckStatus. The private helpers stamp begin and end times on
 * status rows and flag containers and pick lines as loaded through _repo, and only the two VIN
 * updates commit through _unitofWork here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.ActionParams;
using SCM.WMS7.Service;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO.Enum;
using System.Transactions;
using SCM.WMS7.Service.Outbound;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Common.OrderInterception;
using SCM.WMS7.Service.PickSort.Common;
using SCM.WMS7.Service.PickSort;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using SCM.WMS7.Service.Daemon.Config;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.BatchAction;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service
{
    public partial class LoadOrderService : BaseService,ILoadOrderService, IUdfEntity
    {
        public List<LoadPlanDetailQueryDto> GetPlanDetails(string loadId)
        {
            // Loads every plan line of the given load and maps it to the query DTO;
            // LOC_CONVERGE_LIST stays unset unless the setting below is on and a matching
            // container exists.
            var planDetails = WmsAutoMapper.Mapper.Map<List<load_plan_detail>, List<LoadPlanDetailQueryDto>>(_repo.GetByQuery<load_plan_detail>(n => n.LOAD_ID == loadId));
            //是否查询指定批次下可排序的集装箱集货区位置，便于确认这些集货区的集装箱是否已经集货满了
            var isNeedQueryContainerLocConvergeList = CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10125");
            if (isNeedQueryContainerLocConvergeList)
            {
                //如果是待审核状态的集装箱，CUSTOMER_ID字段用来指定装车单ID来控制集装箱进入发货装车区
                List<String> customerIds = planDetails.Select(s => s.CUSTOMER_ID).Distinct().ToList();
                // Backslashes and single quotes are doubled so each id can sit inside the quoted
                // IN list built next; a null id stays null and is joined as an empty string.
                var escapedCustomerIds = customerIds.Select(id => id?.Replace("\\", "\\\\").Replace("'", "''"));
                //本批次下目前可排序的集装箱的集货区位置
                var getContainerLocconvageListSql = $"select CUSTOMER_ID,LOC_CONVERGE from shipping_container where CUSTOMER_ID in ('{string.Join("','",escapedCustomerIds)}') and STATUS={ShippingContainerStatus.Review} GROUP BY CUSTOMER_ID,LOC_CONVERGE";
                // The query returns one row per customer and location pair, and grouping by
                // CUSTOMER_ID turns these rows into a lookup from customer to its distinct
                // locations; for example, rows (A,L2),(A,L1),(B,L3) become A→[L2,L1], B→[L3].
                var containers = _repo.SqlQuery<ShippingContainerQueryDTO>(getContainerLocconvageListSql).GroupBy(g => g.CUSTOMER_ID).ToDictionary(n=>n.Key,n=>n.Select(p=>p.LOC_CONVERGE).Distinct().ToList());

                foreach (var pd in planDetails)
                {
                    //装车单下的集装箱在当前批次下，是否还有可排序的
                    if (containers.ContainsKey(pd.CUSTOMER_ID))
                    {
                        // The locations are sorted ascending, so A→[L2,L1] is returned as [L1,L2]
                        // regardless of the order the database gave.
                        pd.LOC_CONVERGE_LIST = containers[pd.CUSTOMER_ID].OrderBy(n => n).ToList();
                    }
                }
            }
            return planDetails;
        }

        /// <summary>
        /// 指定上下文的发货单
        /// </summary>
        /// <param name="loadOrder"></param>
        public void SetLoadOrder(load_order loadOrder)
        {
            // The order set here stays as the context for every later call on this instance that
            // reads _loadOrder, until it is replaced.
            _loadOrder = loadOrder;
        }

        private void CheckExistOrder()
        {
            // Every method that dereferences _loadOrder depends on this guard running first.
            if (null == _loadOrder)
            {
                throw new BusinessException(C.R("Outbound_000006"));
            }
        }

        private void CheckStatus()
        {
            // Assumes _loadOrder is already non-null; a shipped order can no longer be edited.
            if (_loadOrder.LOAD_STATUS == LoadOrderStatus.Shipped.ToString())
            {
                throw new BusinessException(C.R("Outbound_000081"));
            }
        }


        /// <summary>
        /// 更新VIN码
        /// </summary>
        /// <param name="vinNumber"></param>
        public void UpdateVimNumber(string vinNumber)
        {
            CheckExistOrder();
            CheckStatus();
            _loadOrder.VIN_NUMBER = vinNumber;
            // Fills the audit fields before the commit, so the change is saved with its user and
            // time.
            AutoFillModelData(_loadOrder);
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 安装的VIN码
        /// </summary>
        /// <param name="loadId"></param>
        /// <param name="vinNumber"></param>
        public void UpdateVimNumber(string loadId, string vinNumber)
        {
            // Works on the order fetched by id and leaves the shared _loadOrder untouched, so it
            // needs no prior SetLoadOrder.
            var loadOrder = _repo.GetByID<load_order>(loadId);
            if (null == loadOrder)
            {
                throw new BusinessException(C.R("Outbound_000006"));
            }
            if (loadOrder.LOAD_STATUS == LoadOrderStatus.Shipped.ToString())
            {
                throw new BusinessException(C.R("Outbound_000081"));
            }
            loadOrder.VIN_NUMBER = vinNumber;
            AutoFillModelData(loadOrder);
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 获取装车单的集装箱数量
        /// </summary>
        /// <param name="loadId"></param>
        /// <returns></returns>
        /// <summary>
        /// The number of distinct shipping containers on each load's lines; a load without lines has
        /// no entry.
        /// </summary>
        public Dictionary<string, decimal> GetShippingContainerQty(List<string> loadIds)
        {
            // Distinct (load, container) pairs are pulled into memory first, so lines that share a
            // container count once; empty ids are then excluded from the count. For example, lines
            // on C1, C1, C2 and one line with no container give 2. A load whose lines all lack a
            // container still gets an entry, with value 0.
            return _repo.GetQueryableByQuery<load_order_detail>(n => loadIds.Contains(n.LOAD_ID), false)
                .Select(s => new { s.LOAD_ID, s.SHIPPING_CONTAINER_ID }).Distinct().ToList()
                .GroupBy(g => g.LOAD_ID)
                .ToDictionary(g => g.Key, g => (decimal)g.Count(c => !string.IsNullOrEmpty(c.SHIPPING_CONTAINER_ID)));
        }

        public decimal GetShippingContainerQty(string loadId)
        {
            var loadContainerQty = GetShippingContainerQty(new List<string>() { loadId });
            // A load with no lines is missing from the lookup and reports 0.
            if (!loadContainerQty.ContainsKey(loadId)) { return 0; }
            return loadContainerQty[loadId];
        }

        public List<string> GetLoadOrderContainerIds(string  loadid)
        {
           // Unlike the count, this list keeps a null or empty container id if any line has one.
           return _repo.GetQueryableByQuery<load_order_detail>(n => n.LOAD_ID == loadid, false).Select(s => s.SHIPPING_CONTAINER_ID).Distinct().ToList();
        }

        private void InterceptOrder(List<shipping_pick_detail> picks)
        {
            // Returns before the interception manager is set up when there is nothing to check.
            if (picks.Count == 0)
            {
                return;
            }
            if (null == orderInterceptionManager)
            {
                // The manager is created on first use and then reused on later calls.
                InitOrderInterception();
            }
            foreach (var picksByOrder in picks.GroupBy(n => n.SHIPPING_ORDER_ID))
            {
                //拦截配置检查
                dataProvide.SetProcessData(picksByOrder.ToList());
                // Runs once per shipping order, after the provider has been given only that
                // order's picks, so each check sees its own picks.
                orderInterceptionManager.Intercept(picksByOrder.Key);
            }
        }

        /// <summary>
        /// 更新总金额、总数量.总体积
        /// </summary>
        private void UpdateLoadOrderTotalQty()
        {
            // Every total is recomputed from LoadOrderDetails, so it must already hold the final
            // lines of _loadOrder.
            var shippingOrderIds = LoadOrderDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            _loadOrder.TOTAL_GROSS_WGT = LoadOrderDetails.Sum(p => p.TOTAL_GROSS_WGT);
            _loadOrder.TOTAL_NET_WGT = LoadOrderDetails.Sum(p => p.TOTAL_NET_WGT);
            _loadOrder.TOTAL_VOLUME = LoadOrderDetails.Sum(p => p.TOTAL_VOLUME);
            _loadOrder.TOTAL_LOAD_QTY = LoadOrderDetails.Sum(p => p.PLAN_LOAD_QTY);
            _loadOrder.ORDER_EXTERNAL_ID = _repo.GetQueryableByQuery<shipping_order>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && !string.IsNullOrEmpty(n.EXTERNAL_ORDER_ID), false).Select(n => n.EXTERNAL_ORDER_ID).Distinct().ToList().Plain(500, ",");
            // The container count is updated only in container mode; otherwise its earlier value
            // is kept.
            if (_loadOrder.LOAD_MODE == LoadOrderMode.ShippingContainer)
            {
                //获取柜数
                _loadOrder.TOTAL_CONTAINER_QTY = LoadOrderDetails.Select(n => n.SHIPPING_CONTAINER_ID).Distinct().Count();
            }

            //计算出库箱
            _loadOrder.TOTAL_LOAD_CASE_QTY = 0m;
            // The case total is computed in one of three ways. Container detail rows can be loaded
            // for the load's containers, or the total can be taken directly from CalcPickCaseQty.
            // Otherwise one detail row is built per load line, with the loaded quantity as the
            // container quantity.
            var containerItems = new List<shipping_container_detail>();
            if (IsContainerDetailType)
            {
                var containeIds = LoadOrderDetails.Select(p => p.SHIPPING_CONTAINER_ID).Distinct().ToList();
                // The container ids are passed as a batch argument to the query, and the rows
                // matching each batch are combined into one list.
                containerItems = _repo.GetByQuery<shipping_container_detail>(batchdData => n => batchdData.Contains(n.SHIPPING_CONTAINER_ID), containeIds);
            }
            else if (IsCalcCaseCountByCaseQty)
            {
                _loadOrder.TOTAL_LOAD_CASE_QTY = CalcPickCaseQty(LoadOrderDetails);
            }
            else
            {
                foreach (var load in LoadOrderDetails)
                {
                    var temp = new shipping_container_detail();
                    temp.WH_ID = load.WH_ID;
                    temp.PICK_ID = load.PICK_ID;
                    temp.OWNER_ID = load.OWNER_ID;
                    temp.SKU_ID = load.SKU_ID;
                    temp.SCONTAINER_QTY = load.LOAD_QTY;
                    containerItems.Add(temp);
                }
            }
            // In the CalcPickCaseQty branch the list stays empty, so the total set there is kept.
            // An empty list in the other branches leaves the total at 0.
            if (null == containerItems || !containerItems.Any())
            {
                return;
            }
            _loadOrder.TOTAL_LOAD_CASE_QTY = (decimal)containerService.CalcTotalPickCase(containerItems);
        }

        private void UpdateLoadOrderStatus(bool isComplteStatus = false)
        {
            // The load date and loader are stamped only the first time, and a reset below clears
            // them again.
            if (null == _loadOrder.LOAD_DATE)
            {
                _loadOrder.LOAD_DATE = DateTime.Now;
                _loadOrder.LOAD_BY = User.UserID;
            }

            // If the order has no Load status row, nothing below runs.
            var statusRecord = _repo.Get<load_status>(s => s.ORDER_ID == _loadOrder.LOAD_ID && s.STATUS == LoadOrderStatus.Load, false);
            if (null != statusRecord)
            {
                if (IsHasLoaded)
                {
                    // A null nullable date prints as an empty string, so this treats both null and
                    // DateTime default as not yet begun.
                    if (string.IsNullOrEmpty(statusRecord.EXECUTE_B_DATE.ToString()) || statusRecord.EXECUTE_B_DATE == default(DateTime))
                    {
                        statusRecord.EXECUTE_B_DATE = DateTime.Now;
                        statusRecord.EXECUTE_BY = User.UserID;
                        statusRecord.UPDATED_DATE = DateTime.Now;
                        statusRecord.UPDATED_BY = User.UserID;
                        _repo.Update(statusRecord);
                    }

                    // When complete, the end time is stamped once and the order becomes Load;
                    // otherwise it is PartLoad.
                    if (isComplteStatus)
                    {
                        if (null == statusRecord.EXECUTE_E_DATE)
                        {
                            statusRecord.EXECUTE_E_DATE = DateTime.Now;
                            statusRecord.EXECUTE_BY = User.UserID;
                            statusRecord.UPDATED_DATE = DateTime.Now;
                            statusRecord.UPDATED_BY = User.UserID;
                            _repo.Update(statusRecord);
                        }
                        _loadOrder.LOAD_STATUS = LoadOrderStatus.Load.ToString();
                    }
                    else
                    {
                        _loadOrder.LOAD_STATUS = LoadOrderStatus.PartLoad.ToString();
                    }
                }
                else
                {
                    // When nothing is loaded any more, the begin stamp is cleared and the order
                    // returns to New with no load date.
                    statusRecord.EXECUTE_B_DATE = null;
                    statusRecord.EXECUTE_BY = null;
                    statusRecord.UPDATED_DATE = null;
                    statusRecord.UPDATED_BY = null;
                    _repo.Update(statusRecord);

                    _loadOrder.LOAD_STATUS = LoadOrderStatus.New.ToString();
                    _loadOrder.LOAD_DATE = null;
                    _loadOrder.LOAD_BY = null;
                }
                _repo.Update(_loadOrder);
            }
        }

        private void UpdateOrderStatus(int step, bool isCompleted)
        {
            var statusRecord = _repo.Get<load_status>(s => s.ORDER_ID == _loadOrder.LOAD_ID && s.STATUS == step, false);
            if (null != statusRecord)
            {
                // Existing begin and end times are kept, and only missing ones are filled with the
                // current time, so repeated calls do not move them.
                statusRecord.EXECUTE_B_DATE = statusRecord.EXECUTE_B_DATE.HasValue ? statusRecord.EXECUTE_B_DATE.Value : DateTime.Now;
                if (isCompleted)
                {
                    statusRecord.EXECUTE_E_DATE = statusRecord.EXECUTE_E_DATE.HasValue ? statusRecord.EXECUTE_E_DATE.Value : DateTime.Now;
                }
                statusRecord.EXECUTE_BY = User.UserID;
                statusRecord.UPDATED_DATE = DateTime.Now;
                statusRecord.UPDATED_BY = User.UserID;
                _repo.Update(statusRecord);

                string orderStatus = null;
                // LOAD_STATUS is written as the step's text only for the Closed step; every other
                // step writes null.
                if (step == LoadOrderStatus.Closed)
                {
                    orderStatus = step.ToString();
                }
                _loadOrder.LOAD_STATUS = orderStatus;
                _repo.Update(_loadOrder);
            }
        }

        private void UpdateShippingContainer(List<load_order_detail> loadDetailList)
        {
            if (null == loadDetailList || !loadDetailList.Any())
            {
                return;
            }
            var containerIds = loadDetailList.Select(p => p.SHIPPING_CONTAINER_ID).Distinct().ToList();
            var containerList = _repo.GetByQuery<shipping_container>(p => containerIds.Contains(p.SHIPPING_CONTAINER_ID));
            // Only status rows at the Load step are fetched, one lookup list for all containers.
            var statusRecords = _repo.GetByQuery<shipping_container_status>(p => containerIds.Contains(p.ORDER_ID) && p.STATUS == ShippingContainerStatus.Load);
            foreach (var containerModel in containerList)
            {
                var statusRecord = statusRecords.FirstOrDefault(p => p.ORDER_ID == containerModel.SHIPPING_CONTAINER_ID);
                // Containers without a Load status row are left unchanged. Matching ones get begin
                // and end stamped at the same moment and are tied to the current load.
                if (null != statusRecord)
                {
                    statusRecord.EXECUTE_B_DATE = DateTime.Now;
                    statusRecord.EXECUTE_E_DATE = DateTime.Now;
                    statusRecord.EXECUTE_BY = User.UserID;
                    statusRecord.UPDATED_DATE = DateTime.Now;
                    statusRecord.UPDATED_BY = User.UserID;
                    _repo.Update(statusRecord);

                    containerModel.LOAD_ID = _loadOrder.LOAD_ID;
                    containerModel.STATUS = ShippingContainerStatus.Load;
                    containerModel.UPDATED_DATE = DateTime.Now;
                    containerModel.UPDATED_BY = User.UserID;
                    _repo.Update(containerModel);
                }
            }
        }

        private void UpdateShippingPickDetail(List<load_order_detail> loadDetailList)
        {
            if (null == loadDetailList || !loadDetailList.Any())
            {
                return;
            }
            var pickIds = loadDetailList.Select(p => p.PICK_ID).Distinct().ToList();
            var pickList = _repo.GetByQuery<shipping_pick_detail>(p => pickIds.Contains(p.PICK_ID));
            foreach (var pickModel in pickList)
            {
                // Every pick referenced by the given lines is flagged as loaded, including picks
                // that were already flagged.
                pickModel.IS_LOAD = "Y";
                _repo.Update(pickModel);
            }

        }

    }
}
