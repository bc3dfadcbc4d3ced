/*
 * One detail row holding a single string slot, D_UDF1.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Mes
{
    public class MessageUdfDetailDTO
    {
        public string D_UDF1 { get; set; }
    }
}
