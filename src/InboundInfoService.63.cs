/*
 * Flags a receipt line's LPN rows as received, but only when the receipt's process record marks
 * the receipt as palletized. The receipt supplies the receipt ID, and the history record supplies
 * the line. All reads and updates go through the repository the caller passes in.
 */
using System;
using System.Linq;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.CommonModel;
using Quantum.CommonModel.WebServiceBasic;
using SCM.WMS7.Model.Models;
using Microsoft.AspNetCore.Http;
using Quantum.Extensions;
using SCM.WMS7.DTO.Basic;
using System.Linq.Expressions;
using Newtonsoft.Json;
using SCM.WMS7.Service.MessageService;
using Quantum.FrameWork.Redis;
using SCM.WMS7.DTO.Wh;
using Dapper;
using static Dapper.SqlMapper;
using System.Data;
using Quantum.FrameWorkCore;
using Microsoft.AspNetCore.Http.Features;
using SCM.WMS7.DTO.Inbound;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.ShipOut;
using Pipelines.Sockets.Unofficial.Arenas;
using SCM.WMS7.DTO.TMS;
using SCM.WMS7.DTO.Cloud;
using SCM.WMS7.Enums;


namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        private void UpdateDetailLpnIsReceived(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase crud, receipt receiptmodel, receipt_detail_history historymodel)
        {
            // First() throws if the receipt has no receipt_process row, so callers must ensure one
            // exists.
            var rp = crud.GetByQuery<receipt_process>(q => q.RECEIPT_ID == receiptmodel.RECEIPT_ID, true, false).First();
            // Any other value, including null, leaves the LPN rows unchanged.
            if (rp.IS_RECEIPT_PALLETIZED == "Y")
            {
                // Keeps only this line's rows not yet flagged Y, so rows already received are not
                // updated again.
                var rdls = crud.GetByQuery<receipt_detail_lpn>(s => s.RECEIPT_ID == receiptmodel.RECEIPT_ID, true, false).Where(w => w.RECEIPT_LINE_ID == historymodel.RECEIPT_LINE_ID && !w.IS_RECEIVED.Equals(WmsEnum.是否.Y.ToString()));
                foreach (var item in rdls)
                {
                    item.IS_RECEIVED = "Y";
                    // Each row is updated one at a time.
                    crud.Update<receipt_detail_lpn>(item);
                }
            }
        }
    }
}
