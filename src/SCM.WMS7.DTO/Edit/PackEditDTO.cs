using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PackEditDTO
    {
        public string DOMAIN_NAME { get; set; }
        public string PACK_ID { get; set; }
        public List<PackDetailEditDTO> PackDetailList { get; set; }
    }
}
