/*
 * Reports a putaway query outcome: execution result and error text as strings, an id, the location
 * and its putaway detail rows.
 */
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class PutawayQueryResult
    {
        public string ERROR_MSG { get; set; }
        public string EXEC_RESULT { get; set; }
        public string ID { get; set; }
        public string LOC { get; set; }
        public List<PutawayDetailQueryDTO> putawaydetail { get; set; }
    }
}
