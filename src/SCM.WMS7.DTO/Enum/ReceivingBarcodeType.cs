/*
 * Four barcode types numbered 0 to 3; LPN_ID is 0 and SERIAL_NO is 3.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum ReceivingBarcodeType
    {
        LPN_ID,
        CARTON_NUMBER,
        CASE_ID,
        SERIAL_NO,
    }
}
