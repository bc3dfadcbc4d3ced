/*
 * Send reply with errcode and errmsg, both held as strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.Prilalix
{
    public class SendResponseDto
    {
        public string errcode { get; set; }
        public string errmsg { get; set; }
    }
}
