/*
 * Records a by-SKU pick from a pick label into a store shipping container. Init stores the label,
 * customer, SKU, container, quantity, optional case id and optional UDF settings, then loads the
 * matching pick detail rows. GetProcessData spreads the picked quantity over those rows. The
 * caller supplies Data, which Exceute relies on. Exceute then marks wave pick task details as
 * picked, binds the picks and quantities to the container, and copies UDF values onto the picks.
 */
using Quantum.Applications;
using Quantum.Applications.DordeZo;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.CFB
{
    public partial class ContainerPickBySkuGenerateDataProcess : IGenerateShippingPickDetailProcess, IPickAdditionProcess, IDataProcessor<shipping_pick_detail>
    {

        /// <summary>
        /// Instance fields hold per-call state that Init sets, so one instance serves one label,
        /// SKU and quantity at a time.
        /// </summary>
        private CacheShippingOrderRelatedData relatedData;
        private IWavePickTaskService wavePickTaskService;
        private IWmsWorkContext unity;
        private decimal pickedQty;
        private string labelId;
        private string caseId;
        private label label;
        private string skuId;
        private shipping_container shippingContainer;
        private List<shipping_pick_detail> pickDetails;
        private string customerId;
        private string shippingContainerId;
        private CrudRepositoryBase repo;
        private  UDFSettingDTO udfSettingDto;
        public ContainerPickBySkuGenerateDataProcess(IWmsWorkContext unity, CrudRepositoryBase repo,CacheShippingOrderRelatedData relatedData, IWavePickTaskService wavePickTaskService)
        {
            this.relatedData = relatedData;
            this.unity = unity;
            this.wavePickTaskService = wavePickTaskService;
            this.repo = repo;
        }

        /// <summary>
        /// Needs Init to have run, because pickDetails is only loaded there.
        /// </summary>
        public List<string> ShippingOrderIds
        {
            get { return this.pickDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList(); }
        }

        /// <summary>
        /// Set by the caller, usually from GetProcessData. PickedBingContainer reads each key's
        /// PICK_ID as a container pick id, so this must be set before Exceute.
        /// </summary>
        public Dictionary<shipping_pick_detail, decimal> Data { get; set; }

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

        private void SetPickDetails()
        {
            // Goes through the pick list view to find PICK_IDs that still have allocated quantity
            // for this customer, label and SKU. The full shipping_pick_detail rows are then loaded
            // by those ids.
            var viewData= this.repo.GetQueryableByQuery<v_shipping_pick_list>(a => a.CUSTOMER_ID == this.customerId && a.TO_LPN_ID == this.labelId && a.SKU_ID == this.skuId && a.ALLOCATED_QTY > 0, false);
             var pickIds=viewData.Select(n=>n.PICK_ID).Distinct().ToList();
            this.pickDetails = this.repo.GetByQuery<shipping_pick_detail>(a => pickIds.Contains(a.PICK_ID));
        }

        private Dictionary<shipping_pick_detail, decimal> CalcPickQty()
        {
            // The rows are filled in query order. For example, pickedQty 7 over ALLOCATED_QTY 5
            // and 4 gives 5 and 2. With pickedQty 0, the first row gets 0 and the loop stops. No
            // rows gives an empty dictionary.
            var result = new Dictionary<shipping_pick_detail, decimal>();
            var totalCQty = this.pickedQty;

            foreach (var pickDetail in this.pickDetails)
            {
                //分摊拣货数量，数量不足交给下个流程校验
                var pickQty = Math.Min(totalCQty, pickDetail.ALLOCATED_QTY.GetValueOrDefault());
                result.Add(pickDetail, pickQty);
                totalCQty = totalCQty - pickQty;
                if (totalCQty == 0)
                    break;
            }
            return result;
        }

        public void SetSplitPickedIds(Dictionary<string, string> splitPickIds)
        {
           
        }

        /// <summary>
        /// The order is task update, then container binding, then UDF copy, all on the same pick
        /// list.
        /// </summary>
        public void Exceute(List<shipping_pick_detail> data)
        {
            TaskPicked(data);
            PickedBingContainer(data);
            UpdatePickUdf(data );
        }

        private void UpdatePickUdf(List<shipping_pick_detail> data)
        {
            // Without UDF settings, the picks are left unchanged.
            if (this.udfSettingDto == null)
            {
                return;
            }
            foreach (var pickDetail in data)
            {
                // Applies the settings to each pick with the "PICK_" prefix.
                pickDetail.Extend(this.udfSettingDto, "PICK_");
            }
        }

        private void PickedBingContainer(List<shipping_pick_detail> data)
        {
            var containerService = unity.Resolve<ShippingContainerService>();
            foreach (var pick in data)
            {
                // Appends this container id to the comma-separated PICK_UDF1 list without
                // duplicates. For example, "A,B" plus "B" stays "A,B", and an empty value becomes
                // just the container id.
                var pickUdf = new List<string>();
                if (!string.IsNullOrEmpty(pick.PICK_UDF1))
                {
                    pickUdf.AddRange(pick.PICK_UDF1.Split(",").ToList());
                }
                pickUdf.Add(this.shippingContainerId);
                pick.PICK_UDF1 = string.Join(",", pickUdf.Distinct().ToList());
            }
            containerService.SetData(this.shippingContainerId);
            var containerdata = new Dictionary<string, decimal>();
            // Dictionary.Add throws if two keys in Data share a PICK_ID.
            foreach (var pickData in this.Data)
            {
                containerdata.Add(pickData.Key.PICK_ID, pickData.Value);
            }
            containerService.SetPickDetails(containerdata);
            containerService.AddDetails(data);
            // Runs after AddDetails so that the case marking applies to the container details just
            // added.
            SetContainerDetailCaseInfo();

        }

        private void SetContainerDetailCaseInfo()
        {
            // When no details were added, this returns without changes.
            var containerDetails = this.unity.Resolve<ShippingContainerService>().AddedContainerDetails;
            if (containerDetails == null || !containerDetails.Any())
                return;
            containerDetails.ForEach(a =>
            {
                // A non-empty case id marks each added detail as a mixed container ("Y") under
                // that id. Otherwise the detail gets "N".
                a.MIX_CONTAINER_FLAG = this.caseId;
                a.IS_MIX_CONTAINER = string.IsNullOrEmpty(this.caseId) ? "N" : "Y";
            });
        }


        private void TaskPicked(List<shipping_pick_detail> data)
        {
            // Returns silently when none of these picks has a task detail in status 10.
            var taskPickDetail = GetWavePickTaskDetail(data);
            if (!taskPickDetail.Any())
                return;
            // Only the first detail's TASK_ID is used to init the task service, even though the
            // quantities for every detail are passed on.
            var taskId = taskPickDetail.FirstOrDefault().TASK_ID;
            var pickData = PickByPickQty(taskPickDetail);

            wavePickTaskService.Init(taskId);
            wavePickTaskService.Picked(pickData);
        }

        private List<wave_pick_task_detail> GetWavePickTaskDetail(List<shipping_pick_detail> data)
        {
            var pickIds= data.Select(n => n.PICK_ID).Distinct().ToList();
            // Sorted by PICK_ID so that PickByPickQty fills task details in a stable order.
            return this.repo.GetByQuery<wave_pick_task_detail>(n => pickIds.Contains(n.PICK_ID) &&n.PICK_STATUS==10).OrderBy(a => a.PICK_ID).ToList();
        }

        private Dictionary<wave_pick_task_detail, decimal> PickByPickQty(List<wave_pick_task_detail> pickDatas)
        {
            var result = new Dictionary<wave_pick_task_detail, decimal>();

            // Each task detail takes its full PICKED_QTY while enough quantity remains, and the
            // last one takes the remainder. For example, 7 over PICKED_QTY 5 and 4 gives 5 and 2.
            var totalCQty = pickedQty;
            foreach (var detail in pickDatas)
            {
                if (totalCQty >= detail.PICKED_QTY)
                {
                    totalCQty = totalCQty - detail.PICKED_QTY.Value;
                    result.Add(detail, detail.PICKED_QTY.Value);
                }
                else
                {
                    result.Add(detail, totalCQty);
                    totalCQty = default;
                }
                if (totalCQty == 0)
                    break;
            }
            return result;
        }




        private void NewPickDetailProcess(shipping_container_detail n)
        {
            n.MIX_CONTAINER_FLAG = caseId;
            n.IS_MIX_CONTAINER = string.IsNullOrEmpty(caseId) ? "N" : "Y";
        }
    }

}
