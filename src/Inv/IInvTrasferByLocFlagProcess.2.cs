/*
 * Data comes in through InitData, which takes an order id and an untyped IList, and through
 * SetInventorys and SetInvTransferDetails. InvTrasferOneKeyConfirm takes no arguments.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv
{
    public interface IInvTrasferByLocFlagProcess
    {
        void InitData(string orderId, IList datas);

        void SetInventorys(List<vinventory> invs);

        void SetInvTransferDetails(List<InvTransferDetailEditDTO> invTransferDetails);

        void InvTrasferOneKeyConfirm();
    }
}
