/*
 * SaveShippingOrder and SaveReceipt take no arguments, so their data must come from SetOrder,
 * SetReceipt and InitSaveOrderParam.
 */
using SCM.WMS7.DTO.Edit;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IVeltatixService
    {
        void SetOrder(ShippingOrderEditDTO order);

        void SetReceipt(ReceiptEditDTO order);

        void InitSaveOrderParam(List<string> uniqueOrderFields, List<string> uniqueDetailFields,int detailCheckMaxStatus, bool isConvertValue);

        string SaveShippingOrder();

        string SaveReceipt();
    }
}
