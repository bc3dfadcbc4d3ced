using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Request;
using SCM.WMS7.DTO.SearchCondition;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Processor;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Outbound.DescPut;

namespace SCM.WMS7.Service.Outbound.DeviceInteractiveTask
{
    /// <summary>
    /// 拣货离开时，对拣货后进行自动生成容器
    /// 需要手动录入集货地址
    /// </summary>
    public class PickedGenerateContainerProcessor : IAdditionProcessor<ITaskDataProcessor>
    {
        IWmsWorkContext unity;
        private ShippingContainerEditDTO containerDto;
        public PickedGenerateContainerProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
        }
        /// <summary>
        /// 在服务提供前设置，例如返回的集货、和容器状态
        /// </summary>
        /// <param name="containerDto"></param>
        public void SetContaienr(ShippingContainerEditDTO containerDto)
        {
            this.containerDto = containerDto;
        }

        /// <summary>
        /// After the pick, builds a container of the picked task lines with the set container data (the gathering
        /// address entered by hand); how the task data becomes container lines is shown nowhere in the tree.
        /// </summary>
        public void Exceute(ITaskDataProcessor processor)
        {
            throw new System.NotSupportedException("PickedGenerateContainerProcessor.Exceute is not in this tree.");
        }


    }
}
