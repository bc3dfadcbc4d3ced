/*
 * Carries a replenishment template id with its definition and its batch add condition as strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum.WebWork
{
    public class ReplenishmentTemplatePara
    {
        public string BatchAddCondition { get; set; }
        public string ReplenishmentTemplateId { get; set; }
        public string TemplateDefinition { get; set; }
    }
}
