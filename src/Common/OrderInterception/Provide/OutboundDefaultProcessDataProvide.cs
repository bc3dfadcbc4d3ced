/*
 * Holds the shipping rows currently being processed for interception checks. Each SetProcessData
 * overload clears all three lists before storing its own, so at most one of details, picks and
 * histories is non-null at a time. Step is set separately, and Reset leaves it unchanged.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.OrderInterception.Provide
{
    public class OutboundDefaultProcessDataProvide : IOutboundProcessDataProvide, IProcessDataProvide
    {
        public int? Step { get; set; }

        public List<shipping_order_detail> ProcessDetails { get; private set; }

        public List<shipping_pick_detail> ProcessPicks { get; private set; }

        public List<shipping_detail_history> ProcessHistories { get; private set; }

        public void SetProcessData(List<shipping_order_detail> details)
        {
            this.Reset();
            this.ProcessDetails = details;
        }

        public void SetProcessData(List<shipping_pick_detail> picks)
        {
            this.Reset();
            this.ProcessPicks = picks;
        }

        public void SetProcessData(List<shipping_detail_history> histories)
        {
            this.Reset();
            this.ProcessHistories = histories;
        }

        private void Reset()
        {
            this.ProcessDetails = null;
            this.ProcessPicks = null;
            this.ProcessHistories = null;
        }
    }
}
