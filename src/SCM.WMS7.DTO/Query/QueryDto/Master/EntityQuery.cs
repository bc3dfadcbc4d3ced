/*
 * Wraps a list of Where conditions, which stays null until a caller assigns it.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.QueryDto.Master
{
    public class EntityQuery
    {
        public List<Where> Wheres { get; set; }
    }
}
