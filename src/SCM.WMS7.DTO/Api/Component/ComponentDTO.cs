/*
 * Pairs a list of component contents with a single relation object.
 */
using SCM.WMS7.DTO.Enum.Component;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Component
{
    public class ComponentDTO
    {
        public List<ComponentContentDTO> Contents { get; set; }
        public ComponentRelationDTO Relation { get; set; }
    }
}
