/*
 * Carries a title, content, data and GUID as plain strings; GUID is text, not a Guid.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.QuickSearch
{
    public class QuickSearchCollaborateShareDTO
    {
        public string COLLABORATE_CONTENT { get; set; }
        public string COLLABORATE_DATA { get; set; }
        public string COLLABORATE_TITLE { get; set; }
        public string GUID { get; set; }
    }
}
