/*
 * Extends the QC provider with two SetProcessData overloads, one for a single putaway task and one
 * for a list.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inbound
{
    /// <summary>
    /// 上架质检的生成过程
    /// </summary>
    public interface IPutawayQcProcessProvider : IQcProcessProvider
    {
        void SetProcessData(putaway_task_detail task);

        void SetProcessData(List<putaway_task_detail> tasks);
    }
}
