/*
 * Turns putaway task details into an inventory transfer for the Putaway module. Inventory comes
 * from the details and their lot data, and the order is typed as Putaway. Each detail yields one
 * transfer detail carrying PUTAWAY_QTY. The same pass moves the matching in-memory inventory to
 * the putaway destination, so the built details name that destination as their source.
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
    public class PutawayInvTrasferByLocFlagProcess : InvTrasferByLocFlagProcess<putaway_task_detail>
    {
        public PutawayInvTrasferByLocFlagProcess(IWmsWorkContext unity, IInvTransferServiceNew invTransferService, CacheLocationData locationData, CacheLotData lotData, CrudRepositoryBase repo) : base(unity, invTransferService, locationData, lotData, repo)
        {
        }

        protected override Module ModuleName => Module.Putaway;

        

        protected override List<vinventory> BuildInventory()
        {
            return Datas.BuildInventory(_lotData);
        }

        protected override void FullInvTransfer(InvTransferEditDTO order)
        {
            // The transfer type is stored as the enum member's name text, not as its numeric
            // value.
            order.TRANSFER_TYPE_SC = nameof(InvTransferOptions.Putaway);
        }

        protected override List<InvTransferDetailEditDTO> BuildTransferDetail()
        {
            // ToList runs the projection, and so every Register call, before the inventory loop
            // starts.
            var detail = Datas.Select(x =>
            {
                _locationData.Register(x.TO_LOC);
                var des = new InvTransferDetailEditDTO();
                des.Extend<InvTransferDetailEditDTO, putaway_task_detail>(x);
                des.FROM_LOT = x.LOT;
                // The source fields copy the destination location, LPN and case, in line with the
                // relocation below; the lot is kept unchanged.
                des.FROM_LOC = x.TO_LOC;
                des.FROM_LPN_ID = x.TO_LPN_ID;
                des.FROM_CASE_ID = x.TO_CASE_ID;
                des.TRANSFER_QTY = x.PUTAWAY_QTY;
                // The LOC_FLAG is read just after this row's TO_LOC is registered.
                des.TO_SKU_PROPERTY = _locationData.GetLocation().LOC_FLAG;
                return des;
            }).ToList();

            foreach (var pickDetail in Datas)
            {
                //定位库存
                var inv = Invs.FirstOrDefault(n =>
                                              n.LOT == pickDetail.LOT && n.LOC == pickDetail.LOC && n.LPN_ID == pickDetail.LPN_ID && n.CASE_ID == pickDetail.CASE_ID);
                // Every detail must find a record by lot, location, LPN and case. The first miss
                // throws, so no detail list is returned and the records already moved stay
                // changed.
                if (inv == null)
                {
                    throw new BusinessException(C.R("没有查找到上架任务对应的库存信息"));
                }

                // Moves the in-memory stock record to the putaway location, LPN and case.
                inv.LOC = pickDetail.TO_LOC;
                inv.LPN_ID = pickDetail.TO_LPN_ID;
                inv.CASE_ID = pickDetail.TO_CASE_ID;
            }

            return detail;
        }
    }
}
