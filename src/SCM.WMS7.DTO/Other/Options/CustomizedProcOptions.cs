/*
 * Pairs a putaway strategy with a putaway task detail so both pass as one argument.
 */
using SCM.WMS7.Model.Models;
namespace SCM.WMS7.DTO.Other.Options
{
    public class CustomizedProcOptions
    {
        public putaway_strategy PutawayStrategy { get; set; }
        public putaway_task_detail PutawayTaskDetail { get; set; }
    }
}
