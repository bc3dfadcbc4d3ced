/*
 * Loads one transfer's details and its status-10 pick details for the confirmed lines into the
 * shared cache. It then pairs each detail with its picks. Init must set the transfer id and the
 * rows before GetProcessData is called.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.CustomsDeclaration.ZALMEVO;
using SCM.WMS7.Model.Models;
using System.Linq;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.Processor.InvTransfer
{
    public class DefaultGenerateTransferPickProcess : IGenerateTransferPickProcess
    {
        private List<InvTransferConfirmDTO> _datas;
        private CacheInvTransferRelatedData _relatedData;
        private string _transferId;

        public DefaultGenerateTransferPickProcess(CacheInvTransferRelatedData relatedData)
        {
            _relatedData = relatedData;
        }
        public void Init(string transferId, List<InvTransferConfirmDTO> datas)
        {
            _transferId = transferId;
            _datas = datas;
        }

        protected void PreLoad()
        {
            // These line ids limit both the details and the picks that Fill loads.
            var lineIds = _datas.Select(x => x.LINE_ID).ToList();
            // Details are filtered by line only. Picks must also have TRANSFER_STATUS_SC equal to
            // 10.
            _relatedData.Fill(new List<string>() { _transferId }, null, null,
                new List<inv_transfer_detail>(),
                new List<inv_transfer_pick_detail>(),
                null, m => lineIds.Contains(m.LINE_ID), n => lineIds.Contains(n.LINE_ID) && n.TRANSFER_STATUS_SC == 10);
            _relatedData.Register(_transferId, null, null);
        }

        public Dictionary<inv_transfer_detail, List<inv_transfer_pick_detail>> GetProcessData()
        {
            PreLoad();
            return BuildProcessData();
        }

        /// <summary>
        /// 将转移明细和转移分配明细匹配,生成为字典
        /// </summary>
        /// <returns></returns>
        private Dictionary<inv_transfer_detail, List<inv_transfer_pick_detail>> BuildProcessData()
        {
            List<inv_transfer_detail> details = _relatedData.GetDetails();
            List<inv_transfer_pick_detail> picks = _relatedData.GetPicks();
            // GroupJoin keeps details that have no picks and gives them an empty list.
            // DefaultConfirmPreProcess later rejects such a detail. The dictionary is keyed by
            // detail instance.
            return details.GroupJoin(picks, n => new { n.TRANSFER_ID, n.LINE_ID }, n => new { n.TRANSFER_ID, n.LINE_ID },
                (n, m) => new { n, m }).ToDictionary(n => n.n, m => m.m.ToList());
        }
    }
}
