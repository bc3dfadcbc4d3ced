/*
 * Pairs an external id with an LPN id, both plain strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ReceivingImportEditDTO
    {
        public string EXTERNAL_ID { get; set; }
        public string LPN_ID { get; set; }
    }
}
