/*
 * Holds serial numbers as plain strings and as SerialEntity items; both lists start empty, and
 * SERIAL_NO_COUNT is stored, not computed from them.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SerialNOQueryDTO
    {
        public bool IsAllZero { get; set; }
        public decimal SERIAL_NO_COUNT { get; set; }
        public List<string> SERIAL_NO_LIST { get; set; } = new List<string>();
        public List<SerialEntity> SerialList { get; set; } = new List<SerialEntity>();
    }
}
