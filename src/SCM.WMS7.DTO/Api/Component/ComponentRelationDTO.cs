using System.Collections.Generic;

namespace SCM.WMS7.DTO.Api.Component
{
    /// <summary>A component node of a component tree: its type, id and child components.</summary>
    public class ComponentRelationDTO
    {
        public List<ComponentRelationDTO> ChildComponents { get; set; }
        public string Id { get; set; }
        public string Type { get; set; }

        /// <summary>The branch value that selects this node among its siblings (a condition result).</summary>
        public string Weight { get; set; }
    }
}
