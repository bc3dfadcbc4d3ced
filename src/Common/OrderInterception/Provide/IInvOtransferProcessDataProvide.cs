/*
 * Extends IProcessDataProvide with read-only detail and pick lists, plus a SetProcessData overload
 * for each list type.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.OrderInterception.Provide
{
    public interface IInvOtransferProcessDataProvide : IProcessDataProvide
    {
        List<inv_otransfer_detail> ProcessDetails { get; }
        List<inv_otransfer_opick_detail> ProcessPicks { get; }
        void SetProcessData(List<inv_otransfer_detail> details);
        void SetProcessData(List<inv_otransfer_opick_detail> picks);
    }
}
