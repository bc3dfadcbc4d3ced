using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.LORROVEX
{
    public class OpenApiSearchParameter
    {
        public string pageInfo { get; set; }
        public string queryModel { get; set; }
    }
}
