using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class NextNumberGenDTO
    {
        public string KEY_NAME { get; set; }
    }
}
