/*
 * Cancels the allocation behind a wave pick task. Init stores the task id. Process then loads the
 * task, its details and the allocated pick rows they refer to, and fails if none are found.
 * GetProcessData and ShippingOrderIds expose those pick rows. Exceute later passes the still-new
 * task details to the wave pick task service for cancellation, so it relies on Process having run
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework.Extensions;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Common.Processor;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration.RENLAVIA
{
    /// <summary>
    ///按波次取消分配适配临时解决方案
    /// </summary>
    public class GenerateCancelAllocateByWaveProcess : IGenerateShippingPickDetailProcess, IPickAdditionProcess,IDataProcessor<shipping_pick_detail>
    {
        private CacheShippingOrderRelatedData _relatedData;

        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;

        private IWmsWorkContext unity;

        private IWaveTaskRelatedData wavePickTaskRelatedData;

        private IWavePickTaskService wavePickTaskService;

        /// <summary>
        /// 任务id
        /// </summary>
        private string taskId;

        /// <summary>
        /// 出库单实体信息
        /// </summary>
        private shipping_order order;

        /// <summary>
        /// 需要取消分配的明细
        /// </summary>
        private List<shipping_pick_detail> pickDetails;

        /// <summary>
        /// 拣货任务详情
        /// </summary>
        private List<wave_pick_task_detail> taskDetails;

        /// <summary>
        /// 拣货任务对象
        /// </summary>
        private wave_pick_task task;

        public GenerateCancelAllocateByWaveProcess(IWmsWorkContext unity, CacheShippingOrderRelatedData relatedData, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            _relatedData = relatedData;
            _unitOfWorkWrap = unitOfWorkWrap;
            wavePickTaskRelatedData = unity.Resolve<IWaveTaskRelatedData>();
            wavePickTaskService = unity.Resolve<IWavePickTaskService>();
        }

        /// <summary>
        /// Must be called before Process and Exceute, because both read the stored task id.
        /// </summary>
        public void Init(string taskId)
        { this.taskId = taskId; }

        public void Process()
        {
            SetRelationData();
            CheckPickDetail();
        }

        public List<string> ShippingOrderIds
        {
            get
            {
                // Each shipping order is listed once, even when several pick rows belong to it.
                return pickDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            }
        }

        public Dictionary<shipping_pick_detail, decimal> Data { get; set; }

        public Dictionary<shipping_pick_detail, decimal> GetProcessData()
        {
            // Maps each pick row to its whole allocated quantity; the rows were filtered to
            // ALLOCATED_QTY above zero, so a value is present.
            return pickDetails.ToDictionary(n => n, n => n.ALLOCATED_QTY.Value);
        }

        /// <summary>
        /// 设置依赖数据
        /// </summary>
        private void SetRelationData()
        {
            // The task id is registered before the task and its details are read from the same
            // related-data object.
            wavePickTaskRelatedData.Register(this.taskId);
            this.task = wavePickTaskRelatedData.GetTask();
            this.taskDetails = wavePickTaskRelatedData.GetDetails();
            if (taskDetails.Any())
            {
                var pickIds = taskDetails.Select(n => n.PICK_ID).Distinct().ToArray();
                // Keeps only pick rows referenced by the task that still hold allocated quantity;
                // if the task has no details, pickDetails is left unassigned.
                this.pickDetails = _relatedData.GetPicks(p => pickIds.Contains(p.PICK_ID) && p.ALLOCATED_QTY > 0);
            }
        }


        private void CheckPickDetail()
        {
            // With nothing cancellable, Process stops here with a business error.
            if (pickDetails.IsEmpty())
            {
                throw new BusinessException("未查询到可取消的分配明细");
            }
        }

        public void SetSplitPickedIds(Dictionary<string, string> splitPickIds)
        {
        }

        public void Exceute(List<shipping_pick_detail> data)
        {
            // The service is initialised with the same task id before Cancel.
            wavePickTaskService.Init(taskId);
            Dictionary<wave_pick_task_detail, decimal> renList = new Dictionary<wave_pick_task_detail, decimal>();
            // Only details whose PICK_STATUS is New are cancelled, each paired with its picked
            // quantity, with a missing value read as 0.
            taskDetails.ForEach(n => { if (n.PICK_STATUS == (decimal)OrderStatus.New) { renList.Add(n, n.PICKED_QTY.GetValueOrDefault()); } });
            wavePickTaskService.Cancel(renList);
        }

    }
}
