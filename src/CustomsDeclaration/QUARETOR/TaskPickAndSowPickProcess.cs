/*
 * Marks a wave task picked in pick-then-sow mode, passing the task data from Init and the
 * split-pick ids collected so far. Unlike the pick-and-distribution process, it writes nothing to
 * a shipping container, and it reads neither Data nor the list given to Exceute.
 */
using SCM.WMS7.Service.Outbound.ShippingContainer.GenerateDataProcessor;
using System.Collections.Generic;
using Quantum.FrameWorkCore;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService.Sow;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO;

namespace SCM.WMS7.Service.CustomsDeclaration.QUARETOR
{
    public class TaskPickAndSowPickProcess : IPickAdditionProcess,IDataProcessor<shipping_pick_detail>
    {
        private IWavePickTaskService wavePickTaskService;
        private WaveTaskPickGenerateDataProcess taskDataProcess;
        private Dictionary<string, string> splitPickIds;

        public Dictionary<shipping_pick_detail, decimal> Data{get;set;}
        public TaskPickAndSowPickProcess(IShippingContainerServiceNew shippingContainerService, IWavePickTaskService wavePickTaskService)
        {
            this.wavePickTaskService = wavePickTaskService;
        }
        public void Init(WaveTaskPickGenerateDataProcess taskDataProcess)
        {
            this.taskDataProcess = taskDataProcess;
        }
        /// <summary>
        /// Merging works as in the distribution process: the first dictionary is kept as given,
        /// later ones are copied together into a new dictionary, and a repeated key throws
        /// ArgumentException.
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
            TaskPicked();
        }
        private void TaskPicked()
        {
            // The sow mode is set on the service right before the task data is passed to Picked.
            wavePickTaskService.SetTaskOperateMode("PickThenSow");
            wavePickTaskService.Picked(taskDataProcess.TaskData, splitPickIds);
        }
    }
}
