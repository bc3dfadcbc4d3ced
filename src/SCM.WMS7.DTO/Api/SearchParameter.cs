/*
 * Selects records by a list of ids, a string line id and objt.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class SearchParameter
    {
        public List<string> Ids { get; set; }
        public string LineId { get; set; }
        public string objt { get; set; }
    }
}
