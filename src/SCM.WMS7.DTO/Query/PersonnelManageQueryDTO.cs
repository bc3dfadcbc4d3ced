using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class PersonnelManageQueryDTO
    {
        public string IS_BINDING { get; set; }
        public string PERSONNEL_ID { get; set; }
    }
}
