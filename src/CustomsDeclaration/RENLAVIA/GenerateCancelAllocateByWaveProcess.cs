/*
 * Cancels the allocation of a whole wave pick task, keyed by the task id passed to Init. Process
 * first fills the shared fields through SetRelationData, then rejects the task when no pick
 * details are found, so ShippingOrderIds and GetProcessData only work after Process has run.
 * Exceute hands the wave pick task service every task detail still in New pick status, each paired
 * with its picked quantity, and the service cancels them.
 */
using Quantum;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.ModelEx.MyBatisEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Constant;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.RENLAVIA
{
    /// <summary>
    /// 根据波次整单取消预占
    /// </summary>
    public partial class GenerateCancelAllocateByWaveProcess : IGenerateShippingPickDetailProcess, IPickAdditionProcess, IDataProcessor<shipping_pick_detail>
    {
        /// <summary>
        /// 基础数据的缓存
        /// </summary>
        private CacheShippingOrderRelatedData _relatedData;

        /// <summary>
        /// ef事务
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;

        /// <summary>
        /// 工作上下文
        /// </summary>
        private IWmsWorkContext unity;

        /// <summary>
        /// 波次任务的基础缓存
        /// </summary>
        private IWaveTaskRelatedData wavePickTaskRelatedData;

        /// <summary>
        /// 波次任务服务
        /// </summary>
        private IWavePickTaskService wavePickTaskService;

        /// <summary>
        /// 波次拣货任务id
        /// </summary>
        private string taskId;

        /// <summary>
        /// 出库订单
        /// </summary>
        private shipping_order order;

        /// <summary>
        /// 分配明细数据
        /// </summary>
        private List<shipping_pick_detail> pickDetails;

        /// <summary>
        /// 分配明细数据-数据拣取任务
        /// </summary>
        private List<wave_pick_task_detail> taskDetails;

        /// <summary>
        /// 拣货任务数据
        /// </summary>
        private wave_pick_task task;

        /// <summary>
        /// 服务接口
        /// </summary>
        /// <param name="taskId"></param>
        public void Init(string taskId)
        {
            // Only the id is kept here; nothing is loaded until Process runs, and Exceute later
            // passes the same id to the wave pick task service.
            this.taskId = taskId;

        }

        /// <summary>
        /// 服务接口
        /// </summary>
        public void Process()
        {
            // Relation data must be set first, because the check below reads pickDetails and would
            // see it unset otherwise.
            SetRelationData();
            CheckPickDetail();
        }

        /// <summary>
        /// 所有相关的出库订单
        /// </summary>
        public List<string> ShippingOrderIds
        {
            get
            {
                // Each shipping order id appears once, even when the order has several pick
                // details in the task.
                return pickDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            }
        }

        /// <summary>
        /// 处理的库存明细和该库存的预占量
        /// </summary>
        /// <returns></returns>
        public Dictionary<shipping_pick_detail, decimal> GetProcessData()
        {
            // The pick detail object itself is the key; Value throws InvalidOperationException for
            // any detail whose ALLOCATED_QTY is null.
            return pickDetails.ToDictionary(n => n, n => n.ALLOCATED_QTY.Value);
        }

        /// <summary>
        /// 检测分配明细
        /// </summary>
        private void CheckPickDetail()
        {
            if (pickDetails.IsEmpty())
            {
                // A BusinessException stops the cancel before any caller can read empty process
                // data.
                throw new BusinessException( "未查询到可取消的分配明细");
            }
        }

        /// <summary>
        /// 设置splitpickids
        /// </summary>
        /// <param name="splitPickIds"></param>
        public void SetSplitPickedIds(Dictionary<string, string> splitPickIds)
        {

        }


        /// <summary>
        /// 按照波次方式取消
        /// </summary>
        /// <param name="data"></param>
        public void Exceute(List<shipping_pick_detail> data)
        {
            // The service is initialised with the task id before Cancel so that Cancel works on
            // this task.
            wavePickTaskService.Init(taskId);
            var renList = new Dictionary<wave_pick_task_detail, decimal>();
            taskDetails.ForEach(n => 
            {
               // Only details still New are cancelled; details in any other pick status are left
               // out of the map.
               if(n.PICK_STATUS == (decimal)OrderStatus.New)
               {
                   // A null PICKED_QTY is sent as 0, so a new detail with no picked quantity maps
                   // to 0.
                   renList.Add(n, n.PICKED_QTY ?? 0);
                }
            });      
            wavePickTaskService.Cancel(renList);
        }
    }
}
