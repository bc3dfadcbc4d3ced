/*
 * Reports one seal record for a load: seal number, type, person, date and status, a virtual-seal
 * flag and a substitute, CABINETCAR and TRC number. It keeps two status strings (SEAL_STATUES,
 * Status) and two seal numbers (SEAL_NUMBER, Seal_No) as separate fields.
 */
using System;
namespace SCM.WMS7.DTO.Api.TMS
{
    public class JalvaviaSealApiQueryDTO
    {
        public string CABINETCAR { get; set; }
        public string ISVIRTUALSEAL { get; set; }
        public string LOAD_ID { get; set; }
        public string REMARK { get; set; }
        public DateTime? SEAL_DATE { get; set; }
        public string SEAL_NUMBER { get; set; }
        public string SEAL_PERSON { get; set; }
        public string SEAL_STATUES { get; set; }
        public string SEAL_TYPE { get; set; }
        public string SealSubstitute { get; set; }
        public string Seal_No { get; set; }
        public string Status { get; set; }
        public string TRC_NUMBER { get; set; }
    }
}
