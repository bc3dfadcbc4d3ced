using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Slotting
{
    public class SlottingPieceLocDTO
    {
        public string LOC { get; set; }
        public string LOC_ABC_SC { get; set; }
        public string LOC_USAGE_SC { get; set; }
        public string ZONE_ID { get; set; }
    }
}
