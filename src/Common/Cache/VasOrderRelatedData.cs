/*
 * Lazily caches the data of one value-added-service order: Register sets the order ID, and each
 * getter loads its table filtered by that ID on first use, keeping the result until the ID changes
 * or Reset runs. After EnableUnitWorkCache, the order header, the statuses and the class types are
 * first looked up through the unit of work, with a repository query as the fallback when that
 * finds nothing. While no ID is registered, every getter returns an empty list, null or zero
 * instead of querying. The overloads that take IDs or a step filter the cached full lists in
 * memory and do not query again.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 增值订单作业 Cache
    /// 数据范围;vas_order, vas_status,vas_order_detail,vas_pick_detail
    /// </summary>
    public class VasOrderRelatedData : IVasOrderRelatedData, IUnitWorkCache
    {
        /// <summary>
        /// 数据访问
        /// </summary>
        CrudRepositoryBase repo;

        /// <summary>
        /// 当前出库指令, 当前 PickTO 的出库指令
        /// </summary>
        string orderId;

        /// <summary>
        /// 出库指令
        /// </summary>
        vas_order order;

        /// <summary>
        /// 订单明细
        /// </summary>
        List<vas_order_detail> details;

        /// <summary>
        /// 订单完成明细
        /// </summary>
        List<vas_finish_detail> finishDetails;

        /// <summary>
        /// 订单分类
        /// </summary>
        List<vas_class_type> classTypes;

        /// <summary>
        /// 订单拣选信息
        /// </summary>
        List<vas_pick_detail> picks;

        /// <summary>
        /// 齐备明细
        /// </summary>
        List<production_stockup_detail> stockups;

        /// <summary>
        /// 订单上架单
        /// </summary>
        List<vas_putaway_detail> putawayDetails;

        /// <summary>
        /// 出库状态集
        /// </summary>
        List<vas_status> status;

        /// <summary>
        /// UnitOfWrok 锁,标识是否使用 UnitOfWrok 的缓存
        /// </summary>
        UnitOfWorkWrap<scmwmsContext> unitOfWork;

        /// <summary>
        /// 创建出库订单示例
        /// </summary>
        /// <param name="repo">数据访问</param>
        public VasOrderRelatedData(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork)
        {
            this.repo = repo;
            this.unitOfWork = unitOfWork;
        }

        /// <summary>
        /// 设置加载的订单编号
        /// </summary>
        /// <param name="orderId">增值出库订单编号</param>
        public string OrderId => orderId;

        /// <summary>
        /// 设置加载的订单编号, 重置订单的所有缓存数据
        /// </summary>
        /// <param name="orderId"></param>
        public void Register(string orderId)
        {
            // Registering the same non-empty ID keeps the caches. A null or empty ID always resets
            // and leaves IsRegistered false.
            if (this.orderId != orderId || string.IsNullOrEmpty(orderId))
            {
                this.orderId = orderId;

                // Reset clears only loaded data; IsUsingUnitWorkCache stays set across order
                // changes.
                Reset();
            }
        }

        /// <summary>
        /// 重置所有
        /// </summary>
        public void Reset()
        {
            order = null;
            details = null;
            finishDetails = null;
            classTypes = null;
            picks = null;
            putawayDetails = null;
            status = null;
            stockups = null;
        }

        /// <summary>
        /// 注册 增值作业 订单编号
        /// </summary>
        public bool IsRegistered => !string.IsNullOrEmpty(orderId);

        /// <summary>
        /// 是否使用 UnitOfWork cache
        /// </summary>
        public bool IsUsingUnitWorkCache { get; private set; }

        /// <summary>
        /// 判断是否是注册的增值订单编号
        /// </summary>
        /// <param name="orderId">增值订单编号</param>
        public bool IsRegisteredOrder(string orderId)
        {
            // A null argument never matches, because IsRegistered is false whenever the stored ID
            // is null or empty.
            return IsRegistered && this.orderId == orderId;
        }

        /// <summary>
        /// 获取增值作业订单
        /// </summary>
        /// <returns></returns>
        public vas_order GetOrder()
        {
            if (!IsRegistered)
            {
                return null;
            }

            // Only a found order is cached; when no order exists, both lookups run again on every
            // call.
            if (order.IsNotNull())
            {
                return order;
            }

            // 如果使用 UnitOfWork, 则访问 UnitOfWork 缓存
            if (IsUsingUnitWorkCache)
            {
                // The unit of work is tried first, and the repository is queried only if it
                // returns no order.
                order = unitOfWork.GetByQuery<vas_order>(n => n.VAS_ORDER_ID == orderId).FirstOrDefault();
            }

            if (order.IsNull())
            {
                order = repo.Get<vas_order>(n => n.VAS_ORDER_ID == orderId, false);
            }

            return order;
        }

        /// <summary>
        /// 加载全部增值作业订单状态
        /// </summary>
        public List<vas_status> GetStatus()
        {
            if (!IsRegistered)
            {
                return new List<vas_status>();
            }

            if (status != null)
            {
                return status;
            }

            if (IsUsingUnitWorkCache)
            {
                status = unitOfWork.GetByQuery<vas_status>(n => n.ORDER_ID == orderId);
                // An empty result from the unit of work counts as not found, so the repository is
                // queried instead.
                if (status.Count == 0)
                {
                    status = null;
                }
            }

            // The repository result is cached even when it is empty, so it is not queried again
            // until Reset.
            if (status == null)
            {
                status = repo.GetByQuery<vas_status>(n => n.ORDER_ID == orderId);
            }

            return status;
        }

        /// <summary>
        /// 加载指定执行步骤的状态
        /// </summary>
        /// <param name="step">步骤参数</param>
        public vas_status GetStatus(int step)
        {
            // STATUS is compared as text: step 3 matches a row whose STATUS is "3". It returns
            // null when no row matches.
            return GetStatus().FirstOrDefault(n => n.STATUS == step.ToString());
        }

        /// <summary>
        /// 加载订单出库齐备明细
        /// </summary>
        public List<production_stockup_detail> GetStockups()
        {
            if (!IsRegistered)
            {
                return new List<production_stockup_detail>();
            }

            if (stockups == null)
            {
                // Only stockup rows of the value-added shipping production type for this order are
                // loaded; rows of other types with the same order ID are left out.
                var type = ProductionType.PrepVasShippingOrder.Code();
                stockups = repo.GetByQuery<production_stockup_detail>(n => n.PRODUCTION_ORDER_ID == orderId && n.PRODUCTION_TYPE == type);
            }

            return stockups;
        }

        /// <summary>
        /// 加载指定 GUID 的齐备明细
        /// </summary>
        /// <param name="guids">GUID 集</param>
        public List<production_stockup_detail> GetStockups(IList<string> guids)
        {
            // Filters the cached list in memory. GUIDs with no cached row are skipped, and a new
            // list is returned on each call.
            return GetStockups().Where(n => guids.Contains(n.GUID)).ToList();
        }

        /// <summary>
        /// 加载出库拣选明细
        /// </summary>
        public List<vas_pick_detail> GetPickDetails()
        {
            if (!IsRegistered)
            {
                return new List<vas_pick_detail>();
            }

            if (picks == null)
            {
                // Picks, details and finish details never consult the unit of work; their first
                // repository result, empty or not, is cached.
                picks = repo.GetByQuery<vas_pick_detail>(n => n.VAS_ORDER_ID == orderId);
            }

            return picks;
        }

        /// <summary>
        /// 加载增值作业出库明细
        /// </summary>
        public List<vas_order_detail> GetDetails()
        {
            if (!IsRegistered)
            {
                return new List<vas_order_detail>();
            }

            if (details == null)
            {
                details = repo.GetByQuery<vas_order_detail>(n => n.VAS_ORDER_ID == orderId);
            }

            return details;
        }

        /// <summary>
        /// 加载增值作业出库明细
        /// </summary>
        public List<vas_finish_detail> GetFinishDetails()
        {
            if (!IsRegistered)
            {
                return new List<vas_finish_detail>();
            }

            if (finishDetails == null)
            {
                finishDetails = repo.GetByQuery<vas_finish_detail>(n => n.VAS_ORDER_ID == orderId);
            }

            return finishDetails;
        }

        /// <summary>
        /// 加载订单明细
        /// </summary>
        /// <param name="lindIds">订单明细集</param>
        /// <returns></returns>
        public List<vas_order_detail> GetDetails(ICollection<int> lindIds)
        {
            // Filters the cached details in memory by line ID. IDs without a matching row are
            // skipped.
            return GetDetails().Where(n => lindIds.Contains(n.LINE_ID)).ToList();
        }

        /// <summary>
        /// 加载订单施行列表
        /// </summary>
        /// <returns></returns>
        public List<vas_class_type> GetClassType()
        {
            if (!IsRegistered)
            {
                return new List<vas_class_type>();
            }

            // Here the unit-of-work lookup runs before any check for a cached list, so while it is
            // enabled the class types are looked up again on every call. Only the repository
            // result is reused when the unit-of-work cache is off.
            if (IsUsingUnitWorkCache)
            {
                classTypes = unitOfWork.GetByQuery<vas_class_type>(n => n.VAS_ORDER_ID == orderId);
                if (classTypes.Count == 0)
                {
                    classTypes = null;
                }
            }

            if (classTypes == null)
            {
                classTypes = repo.GetByQuery<vas_class_type>(n => n.VAS_ORDER_ID == orderId);
            }

            return classTypes;
        }

        /// <summary>
        /// 获取订单行的最大行号
        /// </summary>
        /// <returns></returns>
        public decimal GetMaxDetailLineId()
        {
            if (!IsRegistered)
            {
                return decimal.Zero;
            }

            // Queries the repository on every call without caching. It sorts by LINE_ID descending
            // and takes the first, giving the largest line number; with no rows, FirstOrDefault
            // gives 0.
            return repo.GetQueryableByQuery<vas_order_detail>(n => n.VAS_ORDER_ID == orderId, false)
                .OrderByDescending(n => n.LINE_ID).Select(n => n.LINE_ID)
                .FirstOrDefault();
        }

        /// <summary>
        /// 使用  UnitWork 内部的数据访问
        /// </summary>
        public void EnableUnitWorkCache()
        {
            // Affects only values not yet cached; an order or status list already loaded stays in
            // use until Reset or a new Register.
            IsUsingUnitWorkCache = true;
        }
    }
}
