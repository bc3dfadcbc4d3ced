/*
 * Identifies attachments by source: attachment type, module, related type and an array of ids.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Attachment
{
    public class ModuleSourceInfo
    {
        public string AttachType { get; set; }
        public string[] Ids { get; set; }
        public string Module { get; set; }
        public string Relatedtype { get; set; }
    }
}
