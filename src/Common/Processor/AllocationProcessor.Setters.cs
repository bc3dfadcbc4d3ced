using SCM.RoleManage.DTO;
using System;

namespace SCM.WMS7.Service.Common.Processor
{
    public partial class AllocationProcessor
    {
        /// <summary>
        /// The warehouse the allocation works in (the one the work context gave at construction unless set).
        /// </summary>
        public void SetWHModel(WHConfigQueryDTO wh)
        {
            this.whModel = wh;
        }

        /// <summary>
        /// The trigger template item the allocation uses (InboundToOuntBoundProcessor, from CommonMethod.ConvertTrigger):
        /// no trigger template, nor what the allocation does with one, is shown in this tree.
        /// </summary>
        public void SetTriggerTemplateItem(object triggerTemplateItem)
        {
            throw new NotSupportedException("AllocationProcessor.SetTriggerTemplateItem is not in this tree.");
        }
    }
}
