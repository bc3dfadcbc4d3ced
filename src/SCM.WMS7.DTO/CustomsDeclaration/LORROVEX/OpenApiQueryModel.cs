/*
 * List of condition items that starts empty, so callers can Add without a null check.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.LORROVEX
{
    public class OpenApiQueryModel
    {
        public List<OpenApiConditionItem> items { get; set; } = new List<OpenApiConditionItem>();
    }
}
