/*
 * Defines an inventory-count task that accepts a batch only when every detail line is of type FST,
 * on top of the base header and non-empty checks. Order info and details come from BaseDetailTask.
 */
using Quantum.Framework;

using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

using System.Linq;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.InvCount
{
    public class CReleasedTask : BaseDetailTask
    {
        public CReleasedTask(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            if (!base.IsValid(master, data))
            {
                return false;
            }
            // A single line of any other type rejects the whole list, not just that line.
            return (!(data as List<inv_count_detail>).Any(n => n.INVCOUNT_DETAIL_TYPE != InvCountType.FST));
        }
    }
}
