/*
 * The setters take a shipping order or a receipt along with the save options. SaveShippingOrder
 * and SaveReceipt take no arguments and return a string.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.IService
{
    public interface IVeltatixService
    {
        void SetOrder(ShippingOrderEditDTO order);
        void SetReceipt(ReceiptEditDTO order);
        void InitSaveOrderParam(List<string> uniqueOrderFields, List<string> uniqueDetailFields, int detailCheckMaxStatus, bool isConvertValue);
        string SaveShippingOrder();
        string SaveReceipt();
    }
}
