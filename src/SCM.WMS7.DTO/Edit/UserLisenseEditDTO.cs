using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class UserLisenseEditDTO
    {
        public string USER_ID { get; set; }
    }
}
