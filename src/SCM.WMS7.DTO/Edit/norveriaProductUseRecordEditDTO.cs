/*
 * Carries a single LPN_ID string and nothing else.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class norveriaProductUseRecordEditDTO
    {
        public string LPN_ID { get; set; }
    }
}
