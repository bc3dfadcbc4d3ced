/*
 * General form of the balance copy whose module ID is supplied at construction instead of being
 * fixed, so one class can serve any module handled by WhDataBalanceCopyBase.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service.Common.WHCopy.MultiWhCopy
{
    public class DataBalanceCopy : WhDataBalanceCopyBase
    {
        private string moduleId;

        public DataBalanceCopy(string moduleId, string fromWhGid, List<string> toWhGids, List<string> ids)
          : base(fromWhGid, toWhGids, ids)
        {
            this.moduleId = moduleId;
            // The module ID is both kept for the ModuleId property and passed to the base.
            this.SetModuleId(moduleId);
        } 

        protected override string ModuleId
        {
            get { return this.moduleId; }
        }
    }
}
