/*
 * Holds the WSWH_ID, WSWH_STEP and WSWH_TYPE strings of one record, with no logic.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class StandardOperatingTimeEditDTO
    {
        public string WSWH_ID { get; set; }
        public string WSWH_STEP { get; set; }
        public string WSWH_TYPE { get; set; }
    }
}
