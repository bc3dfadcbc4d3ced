/*
 * A single flag, IsAllStockuped, which is false unless set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class WaveStockupOptions
    {
        public bool IsAllStockuped { get; set; }
    }
}
