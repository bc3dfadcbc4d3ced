/*
 * Cancels the pick work in a wave task and turns the cancelled quantities into abnormal stock.
 * After the tasks are cancelled, each shipping order's picked lines are moved to the location held
 * in setting SYS-10014 and allocated, and an outbound abnormal work order is raised for them. Init
 * supplies the task data and cancel reason, and Data supplies each pick detail with its quantity;
 * both must be set before Exceute, which reads them rather than its argument. Orders and lots are
 * read from the shared caches by first registering a key and then reading the current entry.
 */
using SCM.WMS7.Service.Outbound.ShippingContainer.GenerateDataProcessor;
using System.Collections.Generic;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using System.Linq;
using SCM.WMS7.Service.Common.Processor;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration.QUARETOR
{
    public partial class TaskCancelAndSumbitAbnormalWorkProcess: IPickAdditionProcess,IDataProcessor<shipping_pick_detail>
    {
        private IWmsWorkContext unity;
        private CacheShippingOrderRelatedData orderRelatedData;
        private CacheSysSetting sysSetting;
        private CacheLotData lotData;
        private InvMoveServiceNew invMoveService;
        private IAbnormalWorkOrderService abnormalWorkOrderService;
        private IWavePickTaskService wavePickTaskService;
        private WaveTaskPickGenerateDataProcess taskDataProcess;
        /// <summary>
        /// Set by Init and written as the move reason of every inventory move created.
        /// </summary>
        private string cancelReason;
        private string loc;

        public TaskCancelAndSumbitAbnormalWorkProcess(IWmsWorkContext unity, CacheSysSetting sysSetting,
            CacheShippingOrderRelatedData orderRelatedData, CacheLotData lotData, InvMoveServiceNew invMoveService,
            IAbnormalWorkOrderService abnormalWorkOrderService, IWavePickTaskService wavePickTaskService,
            WaveTaskPickGenerateDataProcess taskDataProcess)
        {
            this.unity = unity;
            this.sysSetting = sysSetting;
            this.orderRelatedData = orderRelatedData;
            this.lotData = lotData;
            this.invMoveService = invMoveService;
            this.abnormalWorkOrderService = abnormalWorkOrderService;
            this.wavePickTaskService = wavePickTaskService;
            this.taskDataProcess = taskDataProcess;
        }
        /// <summary>
        /// Maps each pick detail to the quantity being cancelled; both the moves and the work
        /// orders group it by SHIPPING_ORDER_ID.
        /// </summary>
        public Dictionary<shipping_pick_detail, decimal> Data{get;set;}
        /// <summary>
        /// Sets only the move and task services; the caches, settings, context and work order
        /// service are not assigned by this constructor.
        /// </summary>
        public TaskCancelAndSumbitAbnormalWorkProcess(InvMoveServiceNew invMoveService, IWavePickTaskService wavePickTaskService)
        {
            this.invMoveService = invMoveService;
            this.wavePickTaskService = wavePickTaskService;
        }
        public void Init(WaveTaskPickGenerateDataProcess taskDataProcess, string cancelReason, string loc)
        {
            this.taskDataProcess = taskDataProcess;
            this.cancelReason = cancelReason;
            this.loc = loc;
        }
        /// <summary>
        /// Split-pick ids are accepted for the interface but not kept by this process.
        /// </summary>
        public void SetSplitPickedIds(Dictionary<string, string> splitPickIds)
        {
        }
        /// <summary>
        /// Runs the cancel, move and work order steps in that order; the list argument is not read,
        /// because the steps use Data and the task data from Init.
        /// </summary>
        public void Exceute(List<shipping_pick_detail> data)
        {
            TaskCancel();
            CreateAndAllocateInvMove();
            CreateAbnormalWorkOrder();
            
        }
        private void TaskCancel()
        {
            // Each TaskData value is a set of key/value pairs, and they are flattened into one
            // dictionary. A key that appears under two entries makes ToDictionary throw
            // ArgumentException before Cancel is reached.
            wavePickTaskService.Cancel(taskDataProcess.TaskData.SelectMany(n => n.Value).ToDictionary(n => n.Key,n => n.Value));
        }
        private void CreateAndAllocateInvMove()
        {
            // Despite the variable name, the grouping key is SHIPPING_ORDER_ID, so one move is
            // created per shipping order.
            var ownerIdGroups = Data.GroupBy(n => n.Key.SHIPPING_ORDER_ID).ToArray();
            // Auto-commit is switched off on the move service before any move in the loop is
            // created.
            invMoveService.SetAutoCommit(false);
            
            // The target location is read once for all moves; a missing or empty setting throws
            // before the lot cache is loaded or any move is built.
            string toLoc = sysSetting.GetSettingValue("SYS-10014", null);
            CheckInvMoveToLocEmpty(toLoc);
            // Distinct lots are loaded into the cache in one call so that the per-row Register
            // calls below can read from it.
            var lots = Data.Select(n => n.Key.LOT).Distinct().ToList();
            lotData.Init(lots);
            foreach (var pair in ownerIdGroups)
            {
                // Register makes this order the one GetOrder returns, so the move's owner comes
                // from the order rather than from the details.
                orderRelatedData.Register(pair.Key);
                InvMoveEditDTO invMove = new InvMoveEditDTO{
                     OWNER_ID = orderRelatedData.GetOrder().OWNER_ID,
                     MOVE_MODE_SC = "RFMove",
                     MOVE_TYPE_SC = "Abnormal",
                     MOVE_REASON_SC = cancelReason,
                     EXTERNAL_MOVE_ID = pair.Key
                };
                List<InvMoveDetailEditDTO> detailDTOList = new List<InvMoveDetailEditDTO>();
                foreach (var kv in pair)
                {
                    shipping_pick_detail detail = kv.Key;
                    // Each pick detail becomes one move line that keeps its LPN and case on the
                    // target side, so only the location changes; details at the same source are
                    // not merged here.
                    detailDTOList.Add(new InvMoveDetailEditDTO{
                        MOVE_ID = invMove.MOVE_ID,
                        OWNER_ID = detail.OWNER_ID,
                        SKU_ID = detail.SKU_ID,
                        LOC = detail.LOC,
                        LPN_ID = detail.LPN_ID,
                        CASE_ID = detail.CASE_ID,
                        TO_LOC = toLoc,
                        TO_CASE_ID = detail.CASE_ID,
                        TO_LPN_ID = detail.LPN_ID,
                        MOVE_QTY = kv.Value
                    });
                }
                // Unlike the move lines, inventory rows are merged by lot, location, LPN and case.
                // For example, two details at one LPN with quantities 3 and 2 give a single row
                // with INV_QTY and AVAILABLE_QTY of 5.
                var invs = pair.GroupBy(n => new {n.Key.LOT,n.Key.LOC,n.Key.LPN_ID,n.Key.CASE_ID}).Select(n => {
                    decimal qty = n.Sum(m => m.Value);
                    var detail = n.First().Key;
                    lotData.Register(detail.LOT);
                    lot_attribute lot = this.lotData.GetLot();
                    vinventory inv = new vinventory{
                          LOT = n.Key.LOT,
                          LOC = n.Key.LOC,
                          LPN_ID = n.Key.LPN_ID,
                          CASE_ID = n.Key.CASE_ID,
                          INV_QTY = qty,
                          AVAILABLE_QTY = qty,
                          OWNER_ID = detail.OWNER_ID,
                          SKU_ID = detail.SKU_ID,
                          SKU_OWNER_ID = detail.SKU_OWNER_ID,
                          KEY_LOT = detail.KEY_LOT,
                    };
                    // The lot's attributes are copied onto the row only when the cache holds that
                    // lot; otherwise the row keeps just the fields set above.
                    if(lot != null)
                    {
                        inv.Extend(lot);
                    }
                    return inv;
                }).ToList();
                // The inventory rows are handed to the service before the create-and-allocate
                // call, which runs once per order.
                invMoveService.SetInvMoveInvs(invs);
                invMoveService.CreateAndOneClickAllocate(invMove,detailDTOList);
            }
        }
        /// <summary>
        /// Raises one outbound abnormal work order per shipping order of Data, one line per SKU with the cancelled
        /// quantity, against the order's owner (as AbnormalWorkOrderByPickAdditionalProcessor does).
        /// </summary>
        private void CreateAbnormalWorkOrder()
        {
            var ownerInfo = unity.Resolve<SCM.WMS7.Service.Common.CacheOwnerInfo>();
            foreach (var orderGroup in Data.GroupBy(n => n.Key.SHIPPING_ORDER_ID))
            {
                orderRelatedData.Register(orderGroup.Key);
                var order = orderRelatedData.GetOrder();
                // The owner may be null, which leaves OWNER_NAME and ABNORMAL_OBJECT_NAME null
                // while the owner id is still filled.
                var owner = ownerInfo.GetOwner(order.OWNER_ID);
                var workOrderId = abnormalWorkOrderService.Create(new AbnormalWorkOrderEditDTO
                {
                    BUSINESS_MODULE = SCM.WMS7.DTO.Enum.BusinessModule.Exwarehouse,
                    SOURCE_ORDER_ID = orderGroup.Key,
                    SOURCE_EXTERNAL_ID = order.EXTERNAL_ORDER_ID,
                    ABNORMAL_ESCALATION_DATE = System.DateTime.Now,
                    ABNORMAL_ESCALATION_BY = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser()?.UserID
                });
                int lineId = 1;
                foreach (var sku in orderGroup.GroupBy(n => n.Key.SKU_ID))
                {
                    abnormalWorkOrderService.CreateDetail(new AbnormalWorkOrderDetailEditDTO
                    {
                        ABNORMAL_WORK_ORDER_ID = workOrderId,
                        LINE_ID = lineId++,
                        SKU_ID = sku.Key,
                        SKU_NAME = sku.First().Key.SKU_NAME,
                        ABNORMAL_QTY = sku.Sum(n => n.Value),
                        OWNER_ID = order.OWNER_ID,
                        OWNER_NAME = owner?.OWNER_NAME,
                        ABNORMAL_OBJECT = AbnormalObject.Owner,
                        ABNORMAL_OBJECT_ID = order.OWNER_ID,
                        ABNORMAL_OBJECT_NAME = owner?.OWNER_NAME
                    });
                }
            }
        }

        /// <summary>
        /// Throws a BusinessException naming setting SYS-10014 when the target location is null or
        /// empty.
        /// </summary>
        private void CheckInvMoveToLocEmpty(string toLoc)
        {
            if(string.IsNullOrEmpty(toLoc))
            {
                throw new BusinessException("请设置系统设置[SYS-10014]");
            }
        }
    }
}
