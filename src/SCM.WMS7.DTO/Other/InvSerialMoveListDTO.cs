/*
 * Describes a serial-number move from one location, LPN and case to another, with a quantity and
 * group.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class InvSerialMoveListDTO
    {
        public string FROM_CASE_ID { get; set; }
        public string FROM_LOC { get; set; }
        public string FROM_LPN_ID { get; set; }
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
        public decimal MOVE_QTY { get; set; }
        public string OR_GROUP { get; set; }
        /// <summary>
        /// SERIAL_NO holds one serial and SERIAL_NO_LIST many; they are independent, so a reader
        /// must check which one the writer filled.
        /// </summary>
        public string SERIAL_NO { get; set; }
        public List<string> SERIAL_NO_LIST { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
    }
}
