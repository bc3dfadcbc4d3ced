/*
 * Extends IQcProcessProvider so QC data can be prepared from one put-away task or from a list of
 * them.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Inbound
{
    public interface IPutawayQcProcessProvider : IQcProcessProvider
    {
        void SetProcessData(putaway_task_detail task);

        void SetProcessData(List<putaway_task_detail> tasks);
    }
}
