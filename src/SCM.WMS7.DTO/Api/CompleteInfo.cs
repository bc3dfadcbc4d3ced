/*
 * Describes one complete-set receiving entry: BOM, LPN, receiving type and quantity.
 */
using SCM.WMS7.DTO.Enum;
namespace SCM.WMS7.DTO.Api
{
    public class CompleteInfo
    {
        public CompleteInfo()
        {
        }

        /// <summary>
        /// Sets all four properties in one call. The parameterless constructor leaves the strings
        /// null, the quantity 0 and the type at its enum default.
        /// </summary>
        public CompleteInfo(string bomId, string lpnId, CompleteSetReceivingType completeType, decimal completeQty)
        {
            BOM_ID = bomId;
            LPN_ID = lpnId;
            COMPLETE_TYPE = completeType;
            COMPLETE_QTY = completeQty;
        }


        public string BOM_ID { get; set; }
        public decimal COMPLETE_QTY { get; set; }
        public CompleteSetReceivingType COMPLETE_TYPE { get; set; }
        public string LPN_ID { get; set; }
    }
}
