using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class SuggectLocConstraintSetting
    {
        public string IS_EMPTY_LOC { get; set; }
        public string IS_FORBID_MIXLOT { get; set; }
        public string IS_FORBID_MIXSKU { get; set; }
        public string IS_SAME_LOT { get; set; }
        public string IS_SAME_SKU { get; set; }
    }
}
