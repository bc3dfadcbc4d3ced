/*
 * Wraps a list of UdfPrintData entries in Datas, which stays null until a caller assigns it.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class UdfPrintDTO
    {
        public List<UdfPrintData> Datas { get; set; }
    }
}
