/*
 * Carries an area id, an equipment number and an LPN id, all lower-case-named strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Common
{
    public class UpdateSyncAreaPara
    {
        public string areaid { get; set; }
        public string equipmentno { get; set; }
        public string lpnid { get; set; }
    }
}
