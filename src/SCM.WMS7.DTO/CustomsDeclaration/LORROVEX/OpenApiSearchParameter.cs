/*
 * Search request made of page info and a query model; both are created with the object, so neither
 * starts null.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.LORROVEX
{
    public class OpenApiSearchParameter
    {
        public OpenApiPageInfo pageInfo { get; set; } = new OpenApiPageInfo();
        public OpenApiQueryModel queryModel { get; set; } = new OpenApiQueryModel();
    }
}
