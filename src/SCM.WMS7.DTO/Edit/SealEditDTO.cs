/*
 * Links a SEAL_ID to a LOAD_ID, with an int STATUS that is 0 when unset and a VIRTUAL_SEALS
 * string.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SealEditDTO
    {
        public string LOAD_ID { get; set; }
        public string SEAL_ID { get; set; }
        public int STATUS { get; set; }
        public string VIRTUAL_SEALS { get; set; }
    }
}
