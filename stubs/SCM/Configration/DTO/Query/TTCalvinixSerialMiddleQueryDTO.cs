// Stand-in for another system of the suite (SCM.Configration.DTO.Query), which can't be had: declared from its uses in src/.
using System;

namespace SCM.Configration.DTO.Query
{
    public class TTCalvinixSerialMiddleQueryDTO
    {
        public string PALLET { get; set; }
        public string CARTON { get; set; }
        public string BAGCODE { get; set; }
        public string LOT { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string ORG { get; set; }
        public string UDF1 { get; set; }
        public string GUID { get; set; }
        public string ORDERCODE { get; set; }
        public string CODE { get; set; }
        public string NAME { get; set; }
        public decimal QTY { get; set; }
        public string UDF2 { get; set; }
        public string UDF3 { get; set; }
        public string UDF4 { get; set; }
        public string UDF5 { get; set; }
        public string CREATE_BY { get; set; }
        public DateTime? CREATE_DATE { get; set; }
        public string UPDATE_BY { get; set; }
        public DateTime? UPDATE_DATE { get; set; }
    }
}
