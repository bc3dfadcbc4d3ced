/*
 * Template for a status bar entry whose selected and unselected HTML come from a nested
 * StatusHtmlTemplate, with a default flag.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class StatusBarTemplate
    {
        public bool IsDefault { get; set; }
        public string StatusField { get; set; }
        public StatusHtmlTemplate StatusHtml { get; set; }
        public string StatusName { get; set; }
    }
}
