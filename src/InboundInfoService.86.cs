/*
 * Write back receipt-line and LPN data for inbound work. UpdateDetailLpnIsReceived flags a receipt
 * line's LPN rows as received, but only when the receipt's process record is marked palletized.
 * UpdateLpns and UpdateReceiptDetailUdf load the matching entities, copy DTO values onto them with
 * MapData, queue updates through a CRUD repository and commit a unit of work.
 * UpdateDetailLpnIsReceived only queues updates on the repository it is given and leaves
 * committing to its caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SCM.Contract.Configration.IService;
using SCM.WMS7.DTO;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.SourceGenerator;
using Quantum.FrameWorkCore.WebUI;
using SCM.Framework;
using SCM.Service;
using SCM.Service.IOthers;
using SCM.Service.Location;
using SCM.Service.Location.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common; 
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.Work;
using SCM.WMS7.Model.Models.Enums;
using SCM.WMS7.Service.IOthers;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Work;
using static Quantum.FrameWorkCore.WebUI.C;
using static SCM.WMS7.Service.Common.CacheConstant;
using static SCM.WMS7.Service.Common.CommonMethod;
using static SCM.WMS7.Service.Common.CommonMethodWork;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// 该上架货物是否是收货走了的单据(越库不走)
        /// </summary>
        /// <param name="crud"></param>
        /// <param name="receiptmodel"></param>
        /// <param name="historymodel"></param>
        void UpdateDetailLpnIsReceived(CrudRepositoryBase crud, receipt receiptmodel, receipt_detail_history historymodel)
        {
            // First() throws when the receipt has no receipt_process row, and only the first row
            // is checked.
            var receipt_process = crud.GetByQuery<receipt_process>(q => q.RECEIPT_ID == receiptmodel.RECEIPT_ID).First();
            // Only an exact "Y" turns this on; any other value leaves the LPN rows as they are.
            if (receipt_process.IS_RECEIPT_PALLETIZED == "Y")
            {
                //如果没有收货走，看是否拖盘了，拖盘了更改收货机到托状态
                foreach (var item in crud.GetByQuery<receipt_detail_lpn>(s => s.RECEIPT_ID == receiptmodel.RECEIPT_ID).Where(w => w.RECEIPT_LINE_ID == historymodel.RECEIPT_LINE_ID && !(w.IS_RECEIVED.Equals("Y"))))
                {
                    // The filter above skips rows already set to "Y", so only rows whose flag
                    // actually changes are updated.
                    item.IS_RECEIVED = "Y";
                    crud.Update(item);
                }
            }
        }

        /// <summary>
        /// 根据传来的Lpn更新长宽高等信息
        /// </summary>
        /// <param name="lpndtos">传来的Lpn</param>
        void UpdateLpns(IWmsWorkContext unity, List<LpnEditDTO> lpndtos)
        {
            var crud = unity.Resolve<CrudRepositoryBase>();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // The ids are deduplicated only for the lookup query; every DTO is still applied in
            // turn.
            var lpnids = lpndtos.Select(s => s.LPN_ID).Distinct();
            var lpns   = crud.GetByQuery<lpn>(q => lpnids.Contains(q.LPN_ID));
            foreach (var item in lpndtos)
            {
                var m =
                    lpns.FirstOrDefault(
                        f =>
                            f.LPN_ID == item.LPN_ID);
                // A DTO whose LPN_ID matches no stored lpn is skipped without error.
                if (m != null)
                {
                    m = item.MapData(m);
                    crud.Update(m);
                }
            }

            // All updates are committed together once every DTO has been handled.
            uow.Commit();
        }

        /// <summary>
        /// PDA扫描uid操作
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="UdfList"></param>
        /// <returns></returns>
        public SyncResult UpdateReceiptDetailUdf(IWmsWorkContext unity, List<ReceiptDetailUdfApiDTO> UdfList)
        {
            var crud = unity.Resolve<CrudRepository>();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var receiptIds = UdfList.Select(p => p.RECEIPT_ID).ToList();
            var lineids = UdfList.Select(p => p.LINE_ID).ToList();
            var receiptDetailUdfList = crud
                                       .GetByQuery<receipt_detail_udf>(p => receiptIds.Contains(p.RECEIPT_ID) && lineids.Contains(p.LINE_ID)).ToList();
            foreach (var udfDto in UdfList)
            {
                var receiptUdf = receiptDetailUdfList.FirstOrDefault(p => p.RECEIPT_ID == udfDto.RECEIPT_ID && p.LINE_ID == udfDto.LINE_ID);
                if (receiptUdf == null)
                {
                    // Returns on the first DTO with no matching row, before Commit, so this method
                    // commits none of the updates already queued.
                    return new SyncResult {IS_OK = "N", ERROR_MSG = R("InboundInfoService_000238")};
                }
                receiptUdf = udfDto.MapData(receiptUdf);
                crud.Update(receiptUdf);
            }
            // Reached only when every DTO found its row; an empty list commits nothing and still
            // returns "Y".
            uow.Commit();
            return new SyncResult {IS_OK = "Y"};
        }
    }
}
