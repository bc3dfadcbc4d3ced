using SCM.WMS7.Service.IService;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.WCSProcessor
{
    public partial class WCSOutCancelProcessor
    {
        /// <summary>
        /// 维修货位: the source locations of the cancelled out tasks are put under maintenance
        /// (ILocationService.MaintainLoc), saved with this processor's unit of work.
        /// </summary>
        private void MaintainLoc()
        {
            var locs = TaskDetails.Select(x => x.LOC).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
            if (locs.Count > 0)
            {
                this.unity.Resolve<ILocationService>().MaintainLoc(locs);
            }
        }
    }
}
