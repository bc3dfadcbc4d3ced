using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class PackDetailEdit1DTO
    {
        public string PACK_LEVEL { get; set; }
    }
}
