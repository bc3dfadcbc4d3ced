/*
 * Holds the outbound transfer rows currently being processed for interception checks. Each
 * SetProcessData overload clears both lists before storing its own, so at most one of
 * ProcessDetails and ProcessPicks is non-null at a time.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.OrderInterception.Provide
{
    public class InvOtransferDefaultProcessDataProvide : IInvOtransferProcessDataProvide, IProcessDataProvide
    {
        public List<inv_otransfer_detail> ProcessDetails { get; private set; }

        public List<inv_otransfer_opick_detail> ProcessPicks { get; private set; }

        public void SetProcessData(List<inv_otransfer_detail> details)
        {
            this.Reset();
            this.ProcessDetails = details;
        }

        public void SetProcessData(List<inv_otransfer_opick_detail> picks)
        {
            this.Reset();
            this.ProcessPicks = picks;
        }

        private void Reset()
        {
            this.ProcessDetails = null;
            this.ProcessPicks = null;
        }
    }
}
