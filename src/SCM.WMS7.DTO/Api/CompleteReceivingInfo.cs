/*
 * Groups a complete receiving's BOM, location, LPN and receipt with a list of CompleteReceivingDTO
 * lines, which stays null until assigned.
 */
using SCM.WMS7.DTO.Dto;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class CompleteReceivingInfo
    {
        public string BOM_ID { get; set; }
        public List<CompleteReceivingDTO> CompleteReceivingDTOS { get; set; }
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
        public string RECEIPT_ID { get; set; }
    }
}
