/*
 * Groups string keys for wave, customer, SKU and location with three bool switches that read false
 * unless a caller sets them.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SearchMetroSerialPick
    {
        public string CUSTOMER_ID { get; set; }
        public bool IS_NEXT_CUSTOMER { get; set; }
        public bool IS_PICK_COMPLETE { get; set; }
        public bool IS_SHOW_ALL { get; set; }
        public string LOC { get; set; }
        public string SKU_ID { get; set; }
        public string WAVE_ID { get; set; }
    }
}
