/*
 * Edit fields for one UOM record, keyed by UOM_ID with its group, names and WH_ID. IS_ACTIVE is
 * held as a string, not a bool.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class UomEditDTO
    {
        public string UOM_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string UOM_CHN { get; set; }
        public string UOM_GROUP { get; set; }
        public string UOM_NAME { get; set; }
        public string WH_ID { get; set; }
    }
}
