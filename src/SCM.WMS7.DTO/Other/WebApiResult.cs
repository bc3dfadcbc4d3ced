/*
 * A general API response: execution result, status, error message, ids, quantities and an untyped
 * DATA payload, with Serialize turning the whole object into JSON.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class WebApiResult
    {
        public decimal? AVAILABLE_QTY { get; set; }
        public string CHN_STATUS { get; set; }
        public object DATA { get; set; }
        public int DATA_INDEX { get; set; }
        public string DATA_JSON { get; set; }
        public List<string> DETAIL_STATUS { get; set; }
        public string ERROR_MSG { get; set; }
        public string EXEC_RESULT { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string ID { get; set; }
        public string IS_FINISHED { get; set; }
        public string NEXT_LOC { get; set; }
        public string QTY { get; set; }
        public string STATUS { get; set; }

        /// <summary>This result as JSON.</summary>
        public string Serialize()
        {
            // Uses default Json.NET settings, so every public property is written, nulls included,
            // and DATA is written by its runtime type.
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
    }
}
