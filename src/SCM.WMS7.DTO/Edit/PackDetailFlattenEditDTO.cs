using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PackDetailFlattenEditDTO
    {
        public string PACK_ID { get; set; }
    }
}
