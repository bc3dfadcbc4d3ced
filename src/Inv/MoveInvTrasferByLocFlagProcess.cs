/*
 * Turns move pick details into an inventory transfer for the InvMove module. Inventory is built
 * from the details and their lot data, and the order is typed as InvMove. Each pick detail yields
 * one transfer detail, and the matching in-memory inventory record is moved to that detail's
 * destination.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Extensions;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum.SysModule;
using Module = SCM.WMS7.DTO.Enum.SysModule.Module;

namespace SCM.WMS7.Service.Inv
{
    public class MoveInvTrasferByLocFlagProcess : InvTrasferByLocFlagProcess<inv_move_pick_detail>
    {
        public MoveInvTrasferByLocFlagProcess(IWmsWorkContext unity, IInvTransferServiceNew invTransferService, CacheLocationData locationData, CacheLotData lotData, CrudRepositoryBase repo) : base(unity, invTransferService, locationData, lotData, repo)
        {
        }

        /// <summary>
        /// Identifies the inventory-move module to the base process.
        /// </summary>
        protected override Module ModuleName => Module.InvMove;

        

        protected override List<vinventory> BuildInventory()
        {
            return Datas.BuildInventory(_lotData);
        }

        protected override void FullInvTransfer(InvTransferEditDTO order)
        {
            order.TRANSFER_TYPE_SC = nameof(InvTransferOptions.InvMove);
        }

        protected override List<InvTransferDetailEditDTO> BuildTransferDetail()
        {
            var detail = Datas.Select(x =>
            {
                _locationData.Register(x.TO_LOC);
                var des = new InvTransferDetailEditDTO();
                des.Extend<InvTransferDetailEditDTO, inv_move_pick_detail>(x);
                des.FROM_LOT = x.LOT;
                // The source location, LPN and case are taken from the destination fields, which
                // agree with where the loop below puts the matching inventory record.
                des.FROM_LOC = x.TO_LOC;
                des.FROM_LPN_ID = x.TO_LPN_ID;
                des.FROM_CASE_ID = x.TO_CASE_ID;
                // This runs right after this row's TO_LOC is registered, and the LOC_FLAG it
                // returns becomes the target SKU property.
                des.TO_SKU_PROPERTY = _locationData.GetLocation().LOC_FLAG;
                des.TRANSFER_QTY = x.MOVE_QTY;
                return des;
            }).ToList();

            foreach (var pickDetail in Datas)
            {
                //定位库存
                var inv = Invs.FirstOrDefault(n =>
                                              n.LOT == pickDetail.LOT && n.LOC == pickDetail.LOC && n.LPN_ID == pickDetail.LPN_ID && n.CASE_ID == pickDetail.CASE_ID);
                // A match needs lot, location, LPN and case together. If two details share one
                // source, the first moves the record and the second no longer finds it, then
                // throws.
                if (inv == null)
                {
                    throw new BusinessException(C.R("没有查找到移动任务对应的库存信息"));
                }

                inv.LOC = pickDetail.TO_LOC;
                inv.LPN_ID = pickDetail.TO_LPN_ID;
                inv.CASE_ID = pickDetail.TO_CASE_ID;
            }

            return detail;
        }
    }
}
