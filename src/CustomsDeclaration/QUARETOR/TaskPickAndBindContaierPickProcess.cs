/*
 * Finishes a pick in pick-and-distribution mode. The picked quantities in Data are written to the
 * shipping container and the container is part-picked, then the wave task is marked picked using
 * the task data from Init and any split-pick ids gathered. Init and Data must be set before
 * Exceute.
 */
using SCM.WMS7.Service.Outbound.ShippingContainer.GenerateDataProcessor;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;
using Quantum.FrameWorkCore;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common.Utils;
using SCM.WMS7.Service.IService.Bind;

namespace SCM.WMS7.Service.CustomsDeclaration.QUARETOR
{
    public class TaskPickAndBindContaierPickProcess : IPickAdditionProcess,IDataProcessor<shipping_pick_detail>
    {
        private IShippingContainerServiceNew shippingContainerService;
        private IWavePickTaskService wavePickTaskService;
        private WaveTaskPickGenerateDataProcess taskDataProcess;
        private Dictionary<string, string> splitPickIds;

        public Dictionary<shipping_pick_detail, decimal> Data{get;set;}
        public TaskPickAndBindContaierPickProcess(IShippingContainerServiceNew shippingContainerService, IWavePickTaskService wavePickTaskService)
        {
            this.shippingContainerService = shippingContainerService;
            this.wavePickTaskService = wavePickTaskService;
        }
        public void Init(WaveTaskPickGenerateDataProcess taskDataProcess)
        {
            this.taskDataProcess = taskDataProcess;
        }
        /// <summary>
        /// The first call keeps the caller's dictionary. Later calls copy it into a new one before
        /// adding, so the first caller's dictionary is left unchanged; a key already present makes
        /// Add throw ArgumentException.
        /// </summary>
        public void SetSplitPickedIds(Dictionary<string, string> splitPickIds)
        {
            if (this.splitPickIds == null)
            {
                this.splitPickIds = splitPickIds;
            }
            else
            {
                this.splitPickIds = new Dictionary<string, string>(this.splitPickIds);
                foreach (var item in splitPickIds)
                {
                    this.splitPickIds.Add(item.Key, item.Value);
                }
            }
        }
        public void Exceute(List<shipping_pick_detail> data)
        {
            // Container binding runs before the task is marked picked.
            BindingContainerDetails(data);
            TaskPicked();
        }
        private void BindingContainerDetails(List<shipping_pick_detail> data)
        {
            // Binds Data, not the list passed to Exceute.
            shippingContainerService.AddOrUpdateDetails(this.Data);
            shippingContainerService.PartPick();
        }
        private void TaskPicked()
        {
            // Selects the pick-and-distribution mode on the service ahead of the Picked call.
            wavePickTaskService.SetTaskOperateMode("PickAndDistribution");
            wavePickTaskService.Picked(taskDataProcess.TaskData, splitPickIds);
        }
    }
}
