using System;

namespace SCM.WMS7.DTO.Edit
{
    /// <summary>
    /// The location_pick_route_authorization row as the UI edits and lists it (registered against location_pick_route_authorization with AddModelDto in RegisterOraModel).
    /// </summary>
    public class LocationPickRouteAuthorizationEditDTO
    {
        public string PICK_ROUTE_ID { get; set; }
        public string USER_ID { get; set; }
    }
}
