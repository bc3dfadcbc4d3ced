/*
 * Ties the shared warehouse-to-warehouse copy in WhDataBalanceCopyBase to the fixed module ID
 * "BATCH_EDIT_RULE", passing the source warehouse, target warehouses and selected IDs straight to
 * the base.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service.Common.WHCopy.MultiWhCopy
{
    public class BatchEditRuleCopy : WhDataBalanceCopyBase
    {
      

        public BatchEditRuleCopy(string fromWhGid, List<string> toWhGids,List<string> ids)
          : base(fromWhGid, toWhGids, ids)
        {

        } 

        protected override string ModuleId
        {
            get { return "BATCH_EDIT_RULE"; }
        }
    }
}
