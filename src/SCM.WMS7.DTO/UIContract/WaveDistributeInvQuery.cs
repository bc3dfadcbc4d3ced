/*
 * Carries a single SKU_ID string as its only query criterion.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.UIContract
{
    public class WaveDistributeInvQuery
    {
        public string SKU_ID { get; set; }
    }
}
