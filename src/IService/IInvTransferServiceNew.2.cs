/*
 * Declares a stateful transfer flow. SetOptions and then Init or Create prepare the instance.
 * CreateDetails, SetInvs, Allocate, Confirm and Close take no transfer id, so they act on the
 * transfer prepared earlier. CreateAndOneClickConfirm takes a DTO in a single call.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IInvTransferServiceNew
    {
        void SetOptions(InvTransferServiceOptions options);

        void Init(string transferId);

        string Create(InvTransferEditDTO dto);

        void CreateDetails(List<InvTransferDetailEditDTO> detailDtos);

        void Allocate();

        void Confirm();

        void Close(CloseOrderInfo closeOrderInfo = null);

        void CreateAndOneClickConfirm(InvTransferEditDTO dto);

        void SetInvs(List<vinventory> invs);

        void UpdateTranferDetailToLotAttribute(KeyValuePair<inv_transfer_detail, List<inv_transfer_pick_detail>> processData, InvtransferDetailToData toLotAttr);
    }
}
