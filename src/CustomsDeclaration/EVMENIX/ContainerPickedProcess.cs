/*
 * Records a container-based pick against one wave pick task. The caller passes the task, SKU,
 * location, optional lot, container label and quantity to Init, then calls PreData, GetProcessData
 * and Exceute in that order. PreData loads the matching task lines, their shipping order ids and
 * the label. It then rejects the request when the label or location is missing, or when the
 * quantity is not positive or exceeds what the lines hold. GetProcessData spreads the quantity
 * over the task lines, keeps that split in TaskData keyed by pick id, and returns the shipping
 * pick lines with their share. Exceute reads TaskData back to post the pick to the task service,
 * stamp the pick lines and mark the container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using Autofac;

using Dapper;

using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Enum;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Framework.Foundation;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.WebApp;
using Quantum.Framework.WebApp.AppFilter;

using SCM.WMS7.Model.Models;

using SCM.WMS7.DTO.Enum;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.FilterManager;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Generated;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Model.Partial;

namespace SCM.WMS7.Service.CustomsDeclaration.EVMENIX
{
    public partial class ContainerPickedProcess : IGenerateShippingPickDetailProcess, IPickAdditionProcess, IDataProcessor<shipping_pick_detail>
    {
        /// <summary>
        /// Collaborators are resolved from the container when the object is built, and the
        /// wave-task and shipping-order caches receive the work context that is current at that
        /// moment.
        /// </summary>
        private CrudRepositoryBase repo = FluentIocServiceProvider.Container.Resolve<CrudRepositoryBase>();
        private IWmsWorkContext unity = WmsWorkContext.GetCurrent();
        private IWaveTaskRelatedData wavePickTaskRelatedData = FluentIocServiceProvider.Container.Resolve<IWaveTaskRelatedData>(new TypedParameter(typeof(IWmsWorkContext), WmsWorkContext.GetCurrent()));
        private CacheShippingOrderRelatedData shippingRelatedData = FluentIocServiceProvider.Container.Resolve<CacheShippingOrderRelatedData>(new TypedParameter(typeof(IWmsWorkContext), WmsWorkContext.GetCurrent()));
        private UnitOfWork<scmwmsContext> unitofWork;
        private IWavePickTaskService wavePickTaskService = FluentIocServiceProvider.Container.Resolve<IWavePickTaskService>();

        private string taskId;
        private string skuId;
        private string loc;
        private LotAttributeEditDTO lot;
        private string labelId;
        private label label;
        
        private decimal pickedQty;

        private List<wave_pick_task_detail> taskDetails;
        private List<shipping_pick_detail> pickList;

        private wave_pick_task task;

        public ContainerPickedProcess()
        {
            // Keeps the repository's own unit of work, so changes go through the same unit as
            // repo.
            unitofWork = repo.unitOfWork;
        }

        public List<string> ShippingOrderIds { get; private set; }

        /// <summary>
        /// Filled by GetProcessData, it maps each pick id to the task lines behind it and the
        /// quantity allocated to each line. Exceute reads it, so GetProcessData must run first.
        /// </summary>
        private Dictionary<string, Dictionary<wave_pick_task_detail, decimal>> taskData;
        public Dictionary<string, Dictionary<wave_pick_task_detail, decimal>> TaskData
        {

            get => taskData;
        }

        public Dictionary<shipping_pick_detail, decimal> Data { get; set; }
        private UDFSettingDTO udfSetting;
        /// <summary>
        /// Only stores the arguments; nothing is loaded or checked until PreData runs.
        /// </summary>
        public void Init(string taskId, string skuId, string loc, LotAttributeEditDTO lot, string labelId, decimal pickedQty,UDFSettingDTO udfSetting)
        {
            this.taskId = taskId;
            this.skuId = skuId;
            this.loc = loc;
            this.lot = lot;
            this.labelId = labelId;
            this.pickedQty = pickedQty;
            this.udfSetting = udfSetting;
        }

        public void PreData()
        {
            // Loading comes first because every check reads the task lines, label and location
            // that these steps set.
            SetRelationData();
            Validation();

        }

        private void SetRelationData()
        { 
            SetWavePickTask();
            // Must follow SetWavePickTask, which fills taskDetails.
            SetShippingOrderIdByTaskDetails();
            SetLabel();
        }


        private void Validation()
        {
            // Each check throws BusinessException at the first failure. CheckHasTaskDetails runs
            // before CheckPickedQtyEnough, so the available sum is taken over at least one line.
            CheckLabel();
            CheckLocation();
            CheckPickedQtyValid();
            CheckHasTaskDetails();
            CheckPickedQtyEnough();
        }

        private QueryModel BuildSearch()
        {
            var search = new QueryModel();

            // Lot attributes become extra conditions ahead of the task, SKU and location
            // conditions. Without a lot, every lot at that location matches.
            if (lot != null)
            {
                var lotSearch = CommonMethod.BuildConditionItems(lot);
                search.Items.AddRange(lotSearch.Items);
            }
           
            search.Items.Add(new ConditionItem() { Field = "TASK_ID", Value = taskId });
            search.Items.Add(new ConditionItem() { Field = "SKU_ID", Value = skuId });
            search.Items.Add(new ConditionItem() { Field = "PICK_LOC", Value = loc });
            return search;
        }

        public Dictionary<shipping_pick_detail, decimal> GetProcessData()
        {
            // When nothing is allocated, taskData is reset to empty so a later Exceute posts
            // nothing, and an empty result is returned.
            var taskPicks = CalcPickQty(taskDetails);
            if (taskPicks.Count == 0)
            {
                taskData = new Dictionary<string, Dictionary<wave_pick_task_detail, decimal>>();
                return new Dictionary<shipping_pick_detail, decimal>();
            }
            // Example: pickedQty 10 over line A (pick P1, 6), line B (pick P1, 8) and line C (pick
            // P2, 3) gives A=6 and B=4. Grouping yields P1 → {A:6, B:4}, and P2 is absent.
            taskData = taskPicks.GroupBy(n=>n.Key.PICK_ID)
                .ToDictionary(n => n.Key, n => n.ToDictionary(m => m.Key, m => m.Value));
            var pickIds = taskData.Keys.ToList();
            var shippings = new List<shipping_pick_detail>();
            // Loads the shipping pick lines of the task's shipping orders, keeping only those
            // whose pick id has an allocation.
            shippingRelatedData.Fill(ShippingOrderIds, 
                picks: shippings,
                pickFilter:(n)=> pickIds.Contains(n.PICK_ID)
                );

            // Each pick line maps to the total allocated to its pick id, so in the example the P1
            // line gets 10.
            return shippings.ToDictionary(n => n, n => taskData[n.PICK_ID].Values.Sum());
        }

        /// <summary>
        /// Registers the task with the search (task, SKU, location, lot) and loads the task and its
        /// matching detail lines, as ContainerBindingPickedProcess does.
        /// </summary>
        private void SetWavePickTask()
        {
            var search = BuildSearch();
            wavePickTaskRelatedData.Register(taskId, search);
            task = wavePickTaskRelatedData.GetTask();
            // The distinct GUIDs of the cached detail view are reloaded from the repository as
            // wave_pick_task_detail rows.
            var guids = wavePickTaskRelatedData.GetVDetails().Select(a => a.GUID).Distinct().ToList();
            taskDetails = repo.GetByQuery<wave_pick_task_detail>(a => guids.Contains(a.GUID));
        }

        /// <summary>
        /// The task lines (from TaskData) behind the given pick lines.
        /// </summary>
        private List<wave_pick_task_detail> GetWavePickTaskDetail(List<shipping_pick_detail> data)
        {
            // Pick lines whose pick id has no allocation are skipped, and Distinct keeps each task
            // line once.
            return data.Where(p => taskData != null && taskData.ContainsKey(p.PICK_ID))
                .SelectMany(p => taskData[p.PICK_ID].Keys)
                .Distinct()
                .ToList();
        }

        private void SetLabel()
        {
            label = repo.Get<label>(a => a.LABEL_ID == labelId);
        }

        private void SetShippingOrderIdByTaskDetails()
        {
            // Distinct means each shipping order is loaded only once in GetProcessData.
            ShippingOrderIds = taskDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
        }

        
        /// <summary>
        /// 检查拣货量
        /// </summary>
        private void CheckPickedQtyValid()
        {
            // Zero and negative quantities are both rejected; the allocation loops rely on a
            // positive amount to spread.
            if (pickedQty <= 0)
            {
                throw new BusinessException("拣货量必须大于0");
            }
        }

        private void CheckHasTaskDetails()
        {
            if (taskDetails == null || taskDetails.Count == 0)
            {
                throw new BusinessException("任务[" + wavePickTaskRelatedData.TaskId + "]没有待检的任务明细");
            }
        }

        private void CheckPickedQtyEnough()
        {
            // Sum over the nullable PICKED_QTY skips nulls, so a line with no quantity adds
            // nothing to the available total. Passing this check means CalcPickQty can place the
            // whole quantity.
            if (taskDetails.Sum(n => n.PICKED_QTY) < pickedQty)
            {
                throw new BusinessException(
                    $"任务[{wavePickTaskRelatedData.TaskId}]可拣货量[{taskDetails.Sum(n => n.PICKED_QTY)}]小于拣货量{pickedQty}");
            }
        }

        /// <summary>
        /// 检查货位
        /// </summary>
        private void CheckLocation()
        {
            if (repo.Get<location>(a => a.LOC == loc) == null)
            {
                throw new BusinessException("货位" + loc + "不存在");
            }
        }

        private void CheckLabel()
        {
          
            if (label == null)
            {
                throw new BusinessException("容器" + labelId + "不存在");
            }
        }

        private Dictionary<wave_pick_task_detail, decimal> CalcPickQty(List<wave_pick_task_detail> details)
        {
            Dictionary<wave_pick_task_detail, decimal> result = new Dictionary<wave_pick_task_detail, decimal>();
            // Greedy fill in list order: each line takes the smaller of what remains and its
            // PICKED_QTY (null is read as 0), and the loop stops once nothing remains. With lines
            // of 6, 8 and 3 and a pickedQty of 10, the result is 6 and 4, and the third line is
            // left out.
            decimal needPickQty = pickedQty;

            foreach (var detail in details)
            {
                decimal temp = Math.Min(needPickQty, detail.PICKED_QTY.GetValueOrDefault());
                result.Add(detail, temp);
                needPickQty -= temp;
                if (needPickQty == 0)
                {
                    break;
                }
            }

            return result;
        }

        private void UpdateUdfSetting(List<wave_pick_task_detail> taskPickDatas)
        {
            // There is nothing to extend when no task lines were posted or when Init received no
            // UDF setting.
            if (!taskPickDatas.Any() || udfSetting == null)
            {
                return;
            }

            foreach (var taskPickData in taskPickDatas)
            {
                taskPickData.Extend(udfSetting, "WAVE_PICK_TASK_DETAIL_");
            }
        }


        public void Exceute(List<shipping_pick_detail> data)
        {
            // Relies on TaskData from GetProcessData. The task lines are posted before their UDF
            // fields are set, and the label is updated last.
            var taskPickDatas = GetWavePickTaskDetail(data);
            TaskPicked(taskPickDatas);
            UpdateUdfSetting(taskPickDatas);

            UpdateLabel(data);
        }

        private void UpdateLabel(List<shipping_pick_detail> data)
        {
            // Pick lines record the container id in PICK_UDF2, and the label's status text is then
            // set and saved through repo.Update.
            data.ForEach(a => a.PICK_UDF2 = labelId);
            //容器改为拣货状态
            label.LABEL_UDF1 = "拣货";
            repo.Update(label);
        }

        private void TaskPicked(List<wave_pick_task_detail> taskPickDatas)
        {
            if (!taskPickDatas.Any())
            {
                return;
            }
            // The task id comes from the first line; every line came from the search registered
            // under one task id.
            var taskId = taskPickDatas.FirstOrDefault().TASK_ID;
            var taskPickPair = PickByPickQty(taskPickDatas);            
            wavePickTaskService.Init(taskId);
            wavePickTaskService.Picked(taskPickPair);
        }

        /// <summary>
        /// 波次拣货根据拣货量变更明细已拣数量
        /// </summary>
        /// <param name="pickDatas">拣货数据</param>
        /// <returns></returns>
        private Dictionary<wave_pick_task_detail, decimal> PickByPickQty(List<wave_pick_task_detail> pickDatas)
        {
            Dictionary<wave_pick_task_detail, decimal> result = new Dictionary<wave_pick_task_detail, decimal>();
            decimal needPickQty = pickedQty;

            foreach (var detail in pickDatas)
            {
                // Uses the same split as CalcPickQty, but over the TaskData lines. A fully covered
                // line gives its whole PICKED_QTY; otherwise it takes the remainder. A null
                // PICKED_QTY compares as false and takes the remainder.
                if (needPickQty >= detail.PICKED_QTY)
                {
                    needPickQty = needPickQty - detail.PICKED_QTY.Value;
                    result.Add(detail, detail.PICKED_QTY.Value);
                }
                else
                {
                    result.Add(detail, needPickQty);
                    needPickQty = 0;
                }

                if (needPickQty == 0)
                {
                    break;
                }
            }

            return result;
        }

        public void SetSplitPickedIds(Dictionary<string, string> splitPickIds)
        {
            
        }
    }
}
