using SCM.RoleManage.DTO;
using System;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {
        /// <summary>
        /// The trigger template item of a warehouse, handed to AllocationProcessor.SetTriggerTemplateItem
        /// (InboundToOuntBoundProcessor): no trigger template, nor how a warehouse maps to one, is shown in this tree.
        /// </summary>
        public static object ConvertTrigger(WHConfigQueryDTO wh)
        {
            throw new NotSupportedException("CommonMethod.ConvertTrigger is not in this tree.");
        }
    }
}
