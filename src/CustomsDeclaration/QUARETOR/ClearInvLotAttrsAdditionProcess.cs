/*
 * Clears the given lot attributes on stock that a move pick has just placed. It does this by
 * building a full-quantity inventory transfer that keeps location, LPN and case unchanged, then
 * confirming it in one step. Init must run first: it stores the fields to empty in the transfer
 * options and hands those options to the transfer service, and GenerateInvs reads the same list.
 * Exceute builds in-memory inventory rows from the picks, one row per lot, target location, LPN
 * and case. It skips lots whose listed attributes are already all empty, then passes the rows to
 * the service and creates and confirms a transfer whose header comes from the first pick.
 */
using System.ServiceModel;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound;
using System.Collections.Generic;
using System.Linq;


namespace SCM.WMS7.Service.CustomsDeclaration.QUARETOR
{
    // 清空批次属性
    public class ClearInvLotAttrsAdditionProcess : IDataProcessor<inv_move_pick_detail>
    {

        #region field

        // 库存转移服务
        private InvTransferServiceNew invTransferService;

        //基础批次数据缓存
        private CacheLotData lotData;

        /// <summary>
        /// Shared between Init and GenerateInvs, and null until Init runs.
        /// </summary>
        private InvTransferServiceOptions options;

        #endregion

        public ClearInvLotAttrsAdditionProcess(InvTransferServiceNew invTransferService, CacheLotData lotData)
        {
            this.invTransferService = invTransferService;
            this.lotData = lotData;
        }

        public void Init(List<string> toEmptyLotFields)
        {
            options = new InvTransferServiceOptions()
            {
                IsAllInvTransfer = true,
                ToEmptyLotFields = toEmptyLotFields,
            };
            invTransferService.SetOptions(options);
        }

        public void Exceute(List<inv_move_pick_detail> data)
        {
            if (data.Count == 0)
                return;

            // 生成清空批次属性的库存
            var invs = GenerateInvs(data);

            // Nothing is created when every lot in the picks already has its listed attributes
            // empty.
            if (invs.Count == 0)
                return;

            invTransferService.SetInvs(invs);

            // The header takes its owner and move ID from the first pick only, so all picks in one
            // call go into a single transfer.
            invTransferService.CreateAndOneClickConfirm(GenerateInvTransferDTO(data.First(), invs));
        }
        /// <summary>
        /// 生成库存转移单
        /// </summary>
        /// <param name="pick"></param>
        /// <param name="invs"></param>
        /// <returns></returns>
        private InvTransferEditDTO GenerateInvTransferDTO(inv_move_pick_detail pick, List<vinventory> invs)
        {

            // FROM_LOC and TO_LOC are the same, so the stock stays in place. SKU_OWNER_ID falls
            // back to OWNER_ID when it is null.
            var invTransfer = new InvTransferEditDTO()
            {
                OWNER_ID = pick.OWNER_ID,
                SKU_OWNER_ID = pick.SKU_OWNER_ID ?? pick.OWNER_ID,
                TRANSFER_MODE_SC = "RFTransfer",
                TRANSFER_TYPE_SC = "qcylh",
                TRANSFER_REASON_SC = "qcylh",
                ORDER_FROM_SC = OrderFrom.FromSystem,
                EXTERNAL_TRANSFER_ID = pick.MOVE_ID,
                InvTransferDetails = invs.Select(n => new InvTransferDetailEditDTO
                {
                    SKU_ID = n.SKU_ID,
                    FROM_LOC = n.LOC,
                    TO_LOC = n.LOC,
                    FROM_LOT = n.LOT,
                    FROM_LPN_ID = n.LPN_ID,
                    FROM_CASE_ID = n.CASE_ID
                }).ToList()
            };
            return invTransfer;
        }


        private List<vinventory> GenerateInvs(List<inv_move_pick_detail> data)
        {
            List<vinventory> invs = new List<vinventory>();

            // Picks are grouped by lot so each lot's record is read once, and lotData.Init
            // receives all the lot IDs before the loop.
            var picks = data.GroupBy(n => n.LOT).ToDictionary(n => n.Key, n => n.ToList());


            var lotIds = picks.Keys.ToList();

            lotData.Init(lotIds);

            foreach (var lotId in lotIds)
            {
                lotData.Register(lotId);

                var lot = lotData.GetLot();

                //批次属性值都为空时不生成库存，不需要批次转移
                if (!CommonMethod.HasNotEmptyFields(lot, options.ToEmptyLotFields.Select(n => n.Substring(3)).ToArray()))
                    continue;

                // Within a lot, picks to the same location, LPN and case merge into one row. Its
                // inventory and available quantity is the sum of MOVE_QTY, with null counted as 0.
                // For example, moves of 5 and 3 to one LPN give a row of 8.
                invs.AddRange(picks[lotId].GroupBy(n => new { n.LOT, n.TO_LOC, n.LPN_ID, n.CASE_ID }).Select(n =>
                {
                    var pick = n.First();
                    var inv = AutoMapperTool.Map<inv_move_pick_detail, vinventory>(pick);

                    inv.Extend(lot, string.Empty);
                    // LOC is set to the pick's TO_LOC after mapping and Extend, so the row
                    // describes the stock where it was moved to.
                    inv.LOC = pick.TO_LOC;
                    inv.INV_QTY = n.Sum(m => m.MOVE_QTY.GetValueOrDefault());
                    inv.AVAILABLE_QTY = inv.INV_QTY;

                    return inv;
                }));
            }

            return invs;
        }

    }
}
