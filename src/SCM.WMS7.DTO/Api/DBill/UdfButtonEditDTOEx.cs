using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.DBill
{
    public class UdfButtonEditDTOEx
    {
        public Action<object> Action { get; set; }
        public string UdfButtonEditDto { get; set; }
    }
}
