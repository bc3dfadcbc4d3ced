/*
 * Carries a search SQL text, a matching count SQL, the entity types involved and a query type.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class QueryBySqlEntity
    {
        public List<global::System.Type> EntityTypes { get; set; }
        public string SearchCountSql { get; set; }
        public string SearchSql { get; set; }
        public string queryType { get; set; }
    }
}
