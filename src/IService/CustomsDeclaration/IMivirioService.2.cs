/*
 * Saves receipts and creates or edits shipping orders; saving and creating return a string.
 */
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    public interface IMivirioService
    {
        string SaveReceipt(ReceiptEditDTO editDTO, bool isIgnoredCheckCaseStatus);

        string CreateShippingOrder(ShippingOrderEditDTO order);

        void EditShippingOrder(ShippingOrderEditDTO order);
    }
}
