/*
 * Six receiving types numbered 0 to 5; ByOrder is 0 and BatchReceiving is 5.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum ReceivingType
    {
        ByOrder,
        ByUniqueCode,
        ByCase,
        ByPallet,
        BatchReceivingDetail,
        BatchReceiving,
    }
}
