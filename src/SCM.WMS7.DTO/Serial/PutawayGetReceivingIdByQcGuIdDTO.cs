/*
 * Holds two GUID strings, QC_GUID and FROM_GUID, as lookup input.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Serial
{
    public class PutawayGetReceivingIdByQcGuIdDTO
    {
        public string QC_GUID { get; set; }
        public string FROM_GUID { get; set; }
    }
}
