/*
 * Holds two HTML strings, one for the selected state and one for not selected.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class StatusHtmlTemplate
    {
        public string SelHtml { get; set; }
        public string NotSelHtml { get; set; }
    }
}
