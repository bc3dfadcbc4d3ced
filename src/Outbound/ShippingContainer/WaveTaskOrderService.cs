/*
 * Resolves the shipping container a scanned LPN points to within a wave task, checks it against
 * the current task and shipping order, and can create a new container for that LPN. Init must be
 * called first: it stores the task ID and LPN that later queries use, and registers the shipping
 * order ID with the shared cached related data, whose OrderId the checks and Create read. Order is
 * loaded lazily by LPN among containers in New or PartPick status. Orders is then loaded by that
 * container's task ID. CheckExist should run before CheckMatch and CheckCanPick, which read Order
 * without a null check.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound.ShippingContainer
{
    /// <summary>
    /// 批次作业下的单据赋值信息
    /// </summary>
    public class WaveTaskOrderService
    {
        private IShippingContainerServiceNew service;
        private CacheShippingOrderRelatedData relatedData;
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;

        public WaveTaskOrderService(IShippingContainerServiceNew service, CacheShippingOrderRelatedData relatedData, Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo)
        {
            this.service = service;
            this.relatedData = relatedData;
            this.repo = repo;
        }

        private string lpnNo;
        private string taskId;

        private List<shipping_container> orders;
        /// <summary>
        /// 所有拣货中的订单容器
        /// </summary>
        public List<shipping_container> Orders
        {
            get
            {
                // The query runs only once Order resolves. While Order is null nothing is cached,
                // so each access returns a new empty list and retries on the next access.
                if (orders == null && Order != null)
                {
                    var parms = CommonMethod.BuildSearchParameters(
                      new ConditionItem()
                      {
                          Field = nameof(shipping_container.TASK_ID),
                          Value = Order.TASK_ID,
                      }
                      , new ConditionItem()
                      {
                          Field = nameof(shipping_container.STATUS),
                          Method = QueryMethod.In,
                          Value = new int?[] { ShippingContainerStatus.New, ShippingContainerStatus.PartPick }
                      }
                      );
                    //不查看分页统计总数
                    parms.PageInfo.IsPaging = false;
                    // Paging is off, so every container of the task in New or PartPick status is
                    // returned, not just one page.
                    orders = service.Search(parms);
                }
                return orders ?? new List<shipping_container>();
            }
        }

        private shipping_container order;
        /// <summary>
        /// 当前赋值的订单容器
        /// </summary>
        public shipping_container Order
        {
            get
            {
                // A null result is not cached, so when no container matches, every access repeats
                // the search.
                if (order == null)
                {
                    var parms = CommonMethod.BuildSearchParameters(1,
                      new ConditionItem()
                      {
                          Field = nameof(shipping_container.LPN_NO),
                          Value = lpnNo
                      }
                      , new ConditionItem()
                      {
                          Field = nameof(shipping_container.STATUS),
                          Method = QueryMethod.In,
                          Value = new int?[] { ShippingContainerStatus.New, ShippingContainerStatus.PartPick }
                      }
                      );
                    // Takes the first container with this LPN in New or PartPick status; any
                    // further matches are ignored.
                    order = service.Search(parms).FirstOrDefault();
                    // Called right after the search, including when no container was found and
                    // order is null.
                    service.Init(order);
                }
                return order;
            }
        }

        public string TaskId
        {
            get
            {
                return taskId;
            }
        }

        /// <summary>
        /// Must precede any use of Order, Orders, the checks or Create, because lpnNo is the lookup
        /// key and relatedData.OrderId comes from the registration below.
        /// </summary>
        public void Init(string taskId, string shippingOrderId, string lpnNo)
        {
            this.taskId = taskId;
            this.lpnNo = lpnNo;
            //注册其他相关数据准备缓存
            relatedData.Register(shippingOrderId, null);
        }
        /// <summary>
        /// 检查数据是否存在
        /// </summary>
        public void CheckExist()
        {
            //货格中SHIPPING_CONTAINER_ID都是初始化生成，存在容器
            if (Order == null)
            {
                throw new BusinessException(C.R("LPN_NO")+ "[" + lpnNo + "]" + C.R("Outbound_000006"));
            }
        }
        /// <summary>
        /// 检查任务ID是否符合
        /// </summary>
        public void CheckMatch()
        {
            // An empty taskId skips the task comparison, and an empty registered order ID skips
            // the order comparison. Example: taskId "T1" against a container whose TASK_ID is "T2"
            // throws, while an empty taskId accepts it.
            if (!string.IsNullOrEmpty(taskId) && taskId != Order.TASK_ID)
            {
                throw new BusinessException(string.Format(C.R("容器{0}[{1}]任务[{2}]和当前任务[{3}]不符"), C.R("LPN_NO"), Order.LPN_NO, Order.TASK_ID, taskId));
            }
            if (!string.IsNullOrEmpty(relatedData.OrderId) && relatedData.OrderId != Order.SHIPPING_ORDER_ID)
            {
                throw new BusinessException(string.Format(C.R("容器{0}[{1}]订单[{2}]和当前订单[{3}]不符"), C.R("LPN_NO"), Order.LPN_NO, Order.SHIPPING_ORDER_ID, relatedData.OrderId));
            }
        }
        /// <summary>
        /// 检查订单是否可以赋值，订单状态变成已打印就不可以赋值了
        /// </summary>
        public void CheckCanPick()
        {
            // Order also finds New containers, but only PartPick passes here, so a container that
            // is still New is rejected.
            if (Order.STATUS != ShippingContainerStatus.PartPick)
            {
                throw new BusinessException(string.Format(C.R("容器{0}[{1}]状态不是拣货中"),C.R("LPN_NO"), Order.LPN_NO));
            }
        }
        public void Create()
        {
            service.Create(GenerateShippingContainer());
        }
        private ShippingContainerEditDTO GenerateShippingContainer()
        {
            // The options are set on the service before Generate runs, and Generate receives the
            // registered order ID.
            service.SetOptions(new ShippingContainerOptions() { IsSetOrderId = true });
            var sc = service.Generate(relatedData.OrderId, null);
            // LPN and task come from Init and replace whatever Generate put in these fields.
            sc.LPN_NO = lpnNo;
            sc.TASK_ID = taskId;
            return sc;
        }
    }
}
