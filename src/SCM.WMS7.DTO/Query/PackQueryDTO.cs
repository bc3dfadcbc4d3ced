using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class PackQueryDTO
    {
        public string PACK_ID { get; set; }
        public string PACK_NAME { get; set; }
    }
}
