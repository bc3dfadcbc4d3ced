/*
 * Two header slots, UDF1 and UDF2, plus a list of detail slot rows.
 */
using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Mes
{
    public class MessageUdfDTO
    {
        public List<MessageUdfDetailDTO> DETAILS { get; set; }
        public string UDF1 { get; set; }
        public string UDF2 { get; set; }
    }
}
