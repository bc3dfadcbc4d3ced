/*
 * Page settings that hold only pageSize, which defaults to zero.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.LORROVEX
{
    public class OpenApiPageInfo
    {
        public int pageSize { get; set; }
    }
}
