/*
 * Describes one query condition as a key, a comparison string and a value, tagged with a
 * ServiceProcessType that defaults to And.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.QueryDto.Master
{
    public class Where
    {
        public string Compare { get; set; }
        public string Key { get; set; }
        public ServiceProcessType SPType { get; set; }
        public string Value { get; set; }
    }
}
