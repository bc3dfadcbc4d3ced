/*
 * Links a picking task, a shipping order and an LPN to a shipping container record. Init stores
 * the task ID, LPN and mix flag, sets up specialTask and registers the order in relatedData. Order
 * lazily finds the open container for the LPN and passes it to service.Init, and Orders then finds
 * the open containers of its task. The Check methods throw BusinessException when the container is
 * missing, belongs to another task or order, is not being picked, or when a converge location is
 * held by another wave. Create builds a new container for the registered order, stamped with the
 * LPN and task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.CustomsDeclaration.QUARETOR.ShippingContainerService
{
    public class TaskOrderShippingContainerService
    {
        private IShippingContainerServiceNew service;
        private CacheShippingOrderRelatedData relatedData;
        private SpecialTask specialTask;
        private CrudRepositoryBase repo;
        private string lpnNo;
        private string taskId;
        private wave_pick_task task;
        private bool isAllowMixTask;

        public TaskOrderShippingContainerService(IShippingContainerServiceNew service, CacheShippingOrderRelatedData relatedData, CrudRepositoryBase repo, SpecialTask specialTask)
        {
            this.service = service;
            this.relatedData = relatedData;
            this.repo = repo;
            this.specialTask = specialTask;
        }

        private List<shipping_container> orders;
        /// <summary>
        /// Loaded once, and only after Order is found: every container of Order's task whose status
        /// is New or PartPick, without paging. While Order is null, an empty list is returned and
        /// nothing is cached.
        /// </summary>
        public List<shipping_container> Orders
        {
            get
            {
                if (orders == null && Order != null)
                {
                    var conditions = new[]
                    {
                        new ConditionItem
                        {
                            Field = "TASK_ID",
                            Value=Order.TASK_ID
                        },
                        new ConditionItem
                        {
                            Field = "STATUS",
                            Method = QueryMethod.Contains,
                            Value=new int?[]
                            {
                                ShippingContainerStatus.New,
                                ShippingContainerStatus.PartPick,
                            }
                        }
                    };
                    var parameters = CommonMethod.BuildSearchParameters(conditions);
                    parameters.PageInfo.IsPaging = false;
                    orders = service.Search(parameters);
                }
                return orders ?? new List<shipping_container>();
            }
        }

        /// <summary>
        /// 趁拣货创建集合位，记录波次到udf2，此时锁定当前集合位
        /// </summary>
        /// <returns></returns>
        public UDFSettingDTO BuildLocConvergeUdf()
        {
            // Only special or small tasks, as decided by specialTask, get UDF2 set to the task's
            // wave ID; other tasks get null, which GenerateShippingContainer treats as an empty
            // UDF.
            if (IsTaskHoldByWave())
            {
                return new UDFSettingDTO
                {
                    UDF2 = Task.WAVE_ID
                };
            }
            return null;
        }


        private bool IsTaskHoldByWave()
        {
            return specialTask.IsSpecialTask() || specialTask.IsSmallTask();
        }

        private shipping_container order;
        public shipping_container Order
        {
            get
            {
                // Fetches one row: the container with this LPN whose status is not Review, Shipped
                // or Closed. Once found, it stays cached, and Init does not clear it. If none is
                // found, order stays null, so every later access searches again and calls
                // service.Init(null).
                if (order == null)
                {
                    int? pageSize = 1;
                    var conditions = new[]
                    {
                        new ConditionItem
                        {
                            Field = "LPN_NO",
                            Value = lpnNo
                        },
                        new ConditionItem
                        {
                            Field = "STATUS",
                            Method = QueryMethod.NotContains,
                            Value= new int?[]
                            {
                                ShippingContainerStatus.Review,
                                ShippingContainerStatus.Shipped,
                                CommonStatus.Closed,
                            }
                        }
                    };
                    var parameters = CommonMethod.BuildSearchParameters(pageSize, conditions);
                    order = service.Search(parameters).FirstOrDefault();
                    service.Init(order);
                }
                return order;
            }
        }

        public string TaskId => taskId;

        wave_pick_task Task => specialTask.Task;

        /// <summary>
        /// Leaves service, relatedData, specialTask and repo null, so Init and every member that
        /// reaches them need the four-argument constructor.
        /// </summary>
        public TaskOrderShippingContainerService()
        {
        }

        /// <summary>
        /// shippingOrderId is registered in relatedData, and CheckMatch and
        /// GenerateShippingContainer read its OrderId and GetOrder(). When isAllowMixTask is false,
        /// IsMixTask is always false.
        /// </summary>
        public void Init(string taskId, string shippingOrderId, string lpnNo, bool isAllowMixTask = false)
        {
            this.taskId = taskId;
            this.lpnNo = lpnNo;
            this.isAllowMixTask = isAllowMixTask;
            this.task = null;
            specialTask.Init(taskId);
            relatedData.Register(shippingOrderId);
        }

        /// <summary>
        /// 检查存在
        /// </summary>
        public void CheckExist()
        {
            if (Order == null)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("容器号") + "[" + lpnNo + "]" + Quantum.FrameWorkCore.WebUI.C.R("Outbound_000006"));
            }
        }

        /// <summary>
        /// 检查匹配
        /// </summary>
        public void CheckMatch()
        {
            if (Order != null)
            {
                // Reading Order first means service.Init has already run before IsMixTask asks
                // service.IsPicked. The task check is skipped under IsMixTask or when no task ID
                // was given, and the order check is skipped when relatedData has no OrderId.
                if (!IsMixTask && !string.IsNullOrEmpty(taskId) && taskId != Order.TASK_ID)
                {
                    throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("容器{0}[{1}]任务[{2}]和当前任务[{3}]不符"), Quantum.FrameWorkCore.WebUI.C.R("LPN_NO"), Order.LPN_NO, Order.TASK_ID, taskId));
                }
                if (!string.IsNullOrEmpty(relatedData.OrderId) && relatedData.OrderId != Order.SCONTAINER_UDF3)
                {
                    throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("容器{0}[{1}]订单[{2}]和当前订单[{3}]不符"), Quantum.FrameWorkCore.WebUI.C.R("LPN_NO"), Order.LPN_NO, Order.SCONTAINER_UDF3, relatedData.OrderId));
                }
            }
        }

        bool IsMixTask => isAllowMixTask && service.IsPicked;


        /// <summary>
        /// 检查可以拣货
        /// </summary>
        public void CheckCanPick()
        {
            if(Order != null)
            {
                // A missing container passes here, since CheckExist handles that case; otherwise
                // the status must be PartPick unless IsMixTask holds.
                if(Order.STATUS != ShippingContainerStatus.PartPick && !IsMixTask)
                {
                    throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("容器{0}[{1}]状态不是拣货中"), Quantum.FrameWorkCore.WebUI.C.R("LPN_NO"), Order.LPN_NO));
                }
            }
        }

        /// <summary>
        /// 检查发货集合位
        /// </summary>
        public void CheckCanBindLocConverge(string locConverge)
        {
            if (!IsTaskHoldByWave())
            {
                return;
            }
            // The first row for this converge location whose LOC_UDF2 differs from the current
            // wave decides the result. With the task in wave W1, a row (A1, W2) rejects A1 and
            // names W2, while an empty LOC_UDF2 lets it through.
            var usedWaveId = repo.GetQueryableByQuery<location_converge>(n => n.LOC_CONVERGE == locConverge && n.LOC_UDF2 != Task.WAVE_ID, false).Select(n => n.LOC_UDF2).FirstOrDefault();
            if (!string.IsNullOrEmpty(usedWaveId))
            {
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]已经被其它{2}[{3}]占用"), Quantum.FrameWorkCore.WebUI.C.R("LOC_CONVERGE"), locConverge, Quantum.FrameWorkCore.WebUI.C.R("WAVE_ID"), usedWaveId));
            }
        }

        public void Create(UDFSettingDTO udf = null)
        {
            service.Create(GenerateShippingContainer(udf));
        }

        private ShippingContainerEditDTO GenerateShippingContainer(UDFSettingDTO udf = null)
        {
            // A null udf starts empty. UDF3, UDF4 and UDF5 are always overwritten with the
            // registered order's SHIPPING_ORDER_ID, EXTERNAL_ORDER_ID and SO_ID, while other
            // fields, such as UDF2 from BuildLocConvergeUdf, are kept.
            if (udf == null)
            {
                udf = new UDFSettingDTO();
            }
            udf.UDF3 = relatedData.GetOrder().SHIPPING_ORDER_ID;
            udf.UDF4 = relatedData.GetOrder().EXTERNAL_ORDER_ID;
            udf.UDF5 = relatedData.GetOrder().SO_ID;
            var obj = service.Generate(this.relatedData.OrderId, udf);
            // The LPN and task ID from Init are set after service.Generate, so they take
            // precedence over anything Generate put in these fields.
            obj.LPN_NO = lpnNo;
            obj.TASK_ID = taskId;
            return obj;
        }
    }
}
