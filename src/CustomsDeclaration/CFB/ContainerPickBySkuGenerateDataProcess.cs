/*
 * Turns a scanned SKU quantity into per-pick-line quantities, then applies them to the wave pick
 * task and the pick lines. Init stores the inputs and calls SetPickDetails, so it has to run
 * before GetProcessData, ShippingOrderIds or Exceute, which all read pickDetails. GetProcessData
 * only computes the split. Exceute takes the chosen pick lines, records the pick against the task
 * details, runs PickedBingContainer and then copies the UDF settings onto each line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.Framework.WebAppkit;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Api;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Processor.ShippingOrderPick;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.CustomsDeclaration.CFB
{
    public partial class ContainerPickBySkuGenerateDataProcess : IGenerateShippingPickDetailProcess, IPickAdditionProcess,IDataProcessor<shipping_pick_detail>
    {
        CacheShippingOrderRelatedData relatedData;
        IWavePickTaskService wavePickTaskService;
        IWmsWorkContext unity;
        decimal pickedQty;
        string labelId;
        string caseId;
        label label;
        string skuId;
        shipping_container shippingContainer;
        List<shipping_pick_detail> pickDetails;
        string customerId;
        string shippingContainerId;
        CrudRepositoryBase repo;
        UDFSettingDTO udfSettingDto;
        /// <summary>
        /// Distinct order ids of every loaded pick line, not only the lines that receive a
        /// quantity.
        /// </summary>
        public List<string> ShippingOrderIds => pickDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();

        public Dictionary<shipping_pick_detail, decimal> Data { get; set; }

        public ContainerPickBySkuGenerateDataProcess(
            IWmsWorkContext unity,
            CrudRepositoryBase repo,
            CacheShippingOrderRelatedData relatedData, IWavePickTaskService wavePickTaskService)
        {
            this.relatedData = relatedData;
            this.unity = unity;
            this.wavePickTaskService = wavePickTaskService;
            this.repo = repo;
        }

        public void Init(string labelId, string customerId, string shippingContainerId, decimal pickedQty, string skuId, string caseId = null, UDFSettingDTO udfSettingDto = null)
        {
            this.pickedQty = pickedQty;
            this.labelId = labelId;
            this.caseId = caseId;
            this.skuId = skuId;
            this.customerId = customerId;
            this.shippingContainerId = shippingContainerId;
            this.udfSettingDto = udfSettingDto;
            SetPickDetails();
        }

        public Dictionary<shipping_pick_detail, decimal> GetProcessData()
        {
            return CalcPickQty();
        }

        /// <summary>
        /// Fills pick lines in list order, giving each the smaller of the remainder and its
        /// ALLOCATED_QTY. Example: 5 over lines allocated 3 and 4 gives 3, then 2. It stops once
        /// the remainder is zero, so later lines get no entry, and a zero scan adds only the first
        /// line, with 0. If the allocations are short, every line is added and the rest of the scan
        /// is dropped.
        /// </summary>
        private Dictionary<shipping_pick_detail, decimal> CalcPickQty()
        {
            Dictionary<shipping_pick_detail, decimal> pickData = new Dictionary<shipping_pick_detail, decimal>();
            var sum = pickedQty;
            foreach (var pick in pickDetails)
            {
                var pickQty = Math.Min(sum, pick.ALLOCATED_QTY.GetValueOrDefault());
                pickData.Add(pick, pickQty);
                sum -= pickQty;
                if (sum == decimal.Zero)
                {
                    break;
                }
            }
            return pickData;
        }

        public void SetSplitPickedIds(Dictionary<string, string> splitPickIds)
        {

        }

        public void Exceute(List<shipping_pick_detail> data)
        {
            TaskPicked(data);
            PickedBingContainer(data);
            UpdatePickUdf(data);
        }

        private void UpdatePickUdf(List<shipping_pick_detail> data)
        {
            if(udfSettingDto==null)
            {
                return;
            }
            foreach (var pick in data)
            {
                pick.Extend(udfSettingDto, "PICK_");
            }
        }

        /// <summary>
        /// Does nothing when no task details are found. The task id comes from the first detail,
        /// and wavePickTaskService is initialised with it before Picked receives the split.
        /// </summary>
        private void TaskPicked(List<shipping_pick_detail> data)
        {
            var taskDetails = GetWavePickTaskDetail(data);
            if (taskDetails.Any() == false)
            {
                return;
            }
            var taskId = taskDetails.FirstOrDefault().TASK_ID;
            var taskData = PickByPickQty(taskDetails);
            wavePickTaskService.Init(taskId);
            wavePickTaskService.Picked(taskData);
        }

        /// <summary>
        /// Takes each detail's whole PICKED_QTY while the remainder covers it, and gives the
        /// remainder to the first detail it does not cover. Example: 5 over 3 and 4 gives 3, then
        /// 2. A null PICKED_QTY makes the comparison false, so that detail gets all that is left.
        /// </summary>
        private Dictionary<wave_pick_task_detail, decimal> PickByPickQty(List<wave_pick_task_detail> pickDatas)
        {
            Dictionary<wave_pick_task_detail, decimal> datas = new Dictionary<wave_pick_task_detail, decimal>();
            var sum = pickedQty;
            foreach (var pick in pickDatas)
            {
                if(sum>= pick.PICKED_QTY)
                {
                    sum -= pick.PICKED_QTY.Value;
                    datas.Add(pick,pick.PICKED_QTY.Value);
                }
                else
                {
                    datas.Add(pick, sum);
                    sum = decimal.Zero;
                }

                if(sum==decimal.Zero)
                {
                    break;
                }
            }
            return datas;
        }

        /// <summary>
        /// caseId is used as the mix flag. An empty or null caseId marks the container detail as
        /// not mixed.
        /// </summary>
        private void NewPickDetailProcess(shipping_container_detail n)
        {
            n.MIX_CONTAINER_FLAG = caseId;
            n.IS_MIX_CONTAINER = string.IsNullOrEmpty(caseId) ? "N" : "Y";
        }

    }
}
