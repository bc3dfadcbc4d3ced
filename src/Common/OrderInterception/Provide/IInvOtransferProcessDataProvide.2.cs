/*
 * Process data provider for inventory outbound transfers: SetProcessData overloads take transfer
 * details or transfer pick details, alongside getter-only ProcessDetails and ProcessPicks lists of
 * the same two types.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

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
