using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class OwnerQueryDTO
    {
        public string OwnerGID { get; set; }
        public string OwnerID { get; set; }
        public string OwnerName { get; set; }
    }
}
