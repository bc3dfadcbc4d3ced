/*
 * Carries out a wave task pick into a bound container. Exceute first writes the pick-detail
 * quantities in Data to the container and records a partial pick. It then marks the task details
 * picked through the wave pick task service. Before Exceute, Data must be set and Init must supply
 * the generate-data process, whose TaskData is passed on together with any split pick ids gathered
 * through SetSplitPickedIds. The list given to Exceute is not read.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Outbound.ShippingContainer.GenerateDataProcessor;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.ShippingContainer.AdditionalProcessor
{
    /// <summary>
    /// 拣货任务拣货和拣货容器绑定拣货
    /// </summary>
    public class WaveTaskPickAndBindContaierPickProcess : IPickAdditionProcess, IDataProcessor<shipping_pick_detail>
    {
        private IShippingContainerServiceNew shippingContainerService;
        private IWavePickTaskService wavePickTaskService;

        /// <summary>
        /// Shipping pick details mapped to the quantity picked for each. The caller assigns this
        /// before Exceute.
        /// </summary>
        public Dictionary<shipping_pick_detail, decimal> Data
        {
            get; set;
        }

        public WaveTaskPickAndBindContaierPickProcess(IShippingContainerServiceNew shippingContainerService , IWavePickTaskService wavePickTaskService)
        {
            this.shippingContainerService = shippingContainerService;
            this.wavePickTaskService = wavePickTaskService;
        }

        /// <inheritdoc />
        public void Init(WaveTaskPickGenerateDataProcess taskDataProcess)
        {
            this.taskDataProcess = taskDataProcess;
        }

        /// <inheritdoc />
        public void SetSplitPickedIds(Dictionary<string , string > splitPickIds)
        {
            // The first map is stored by reference. Each later map is merged into a fresh copy, so
            // the map supplied first is never altered.
            if (this.splitPickIds == null)
            {
                this.splitPickIds = splitPickIds;
            }
            else
            {
                this.splitPickIds = new Dictionary<string, string>(this.splitPickIds);
                foreach (var item in splitPickIds)
                {
                    // Dictionary.Add throws on a key already present, so the same split pick id
                    // cannot arrive twice across calls.
                    this.splitPickIds.Add(item.Key, item.Value);
                }
            }
        }

        /// <inheritdoc />
        public void Exceute(List<shipping_pick_detail> data)
        {
            // The container is bound before the task is marked picked.
            BindingContainerDetails();

            TaskPicked();
        }

        /// <summary>
        /// 容器绑定拣货明细
        /// </summary>
        private void BindingContainerDetails()
        {
            shippingContainerService.AddOrUpdateDetails(Data);
            
            shippingContainerService.PartPick();
        }


        /// <summary>
        /// 任务拣货
        /// </summary>
        private void TaskPicked()
        {
            // 此处强制拣货方式设置为 拣货并分播模式
            this.wavePickTaskService.SetTaskOperateMode("PickAndDistribution");

            // TaskData is assigned only when the generate-data process runs GetProcessData. Before
            // that it is null.
            wavePickTaskService.Picked(taskDataProcess.TaskData , splitPickIds);
        }
        /// <summary>
        /// Set by Init. Its TaskData holds task detail quantities grouped by PICK_ID.
        /// </summary>
        private GenerateDataProcessor.WaveTaskPickGenerateDataProcess taskDataProcess;
        private Dictionary<string, string> splitPickIds;
    }
}
