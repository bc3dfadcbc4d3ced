/*
 * Groups four boolean switches into one options object; each is false unless set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class ReviewOptions
    {
        public bool IsCheckFlow { get; set; }
        public bool IsNotFilterPerson { get; set; }
        public bool IsPopularSkuProcess { get; set; }
        public bool IsUpdateCaseDetailTheoryWeight { get; set; }
    }
}
