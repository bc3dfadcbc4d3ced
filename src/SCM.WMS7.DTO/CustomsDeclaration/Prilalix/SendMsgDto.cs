/*
 * Message send request with snake_case names: message type and text, recipients as a userid_list
 * string or a union id, a uuid, and flags for preview and sending to all.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.Prilalix
{
    public class SendMsgDto
    {
        public bool is_preview { get; set; }
        public bool is_to_all { get; set; }
        public string msg_type { get; set; }
        public string text_content { get; set; }
        public string unionid { get; set; }
        public string userid_list { get; set; }
        public string uuid { get; set; }
    }
}
