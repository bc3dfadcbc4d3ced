/*
 * Identifies stock by location, LPN, case and lot, with an optional key lot and lot attributes.
 */
using SCM.WMS7.DTO.Query;
namespace SCM.WMS7.DTO.Other
{
    public class InvKeyDTO
    {
        /// <summary>
        /// Leaves every key null, for use with object initializers.
        /// </summary>
        public InvKeyDTO()
        {
        }

        public InvKeyDTO(string loc, string lpnId, string caseId)
        {
            LOC = loc;
            LPN_ID = lpnId;
            CASE_ID = caseId;
        }

        /// <summary>
        /// Runs the three-argument constructor first, then sets LOT; note that lot is the first
        /// parameter here.
        /// </summary>
        public InvKeyDTO(string lot, string loc, string lpnId, string caseId)
            : this(loc, lpnId, caseId)
        {
            LOT = lot;
        }


        public string CASE_ID { get; set; }
        public string KEY_LOT { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public LotAttributeDTO LOT_ATTRS { get; set; }
        public string LPN_ID { get; set; }
    }
}
