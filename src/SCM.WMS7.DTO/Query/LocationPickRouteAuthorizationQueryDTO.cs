/*
 * Links a user and a role to a pick route, with an authorization flag held as a string and the
 * user's name.
 */
namespace SCM.WMS7.DTO.Query
{
    public class LocationPickRouteAuthorizationQueryDTO
    {
        public string IS_AUTHORIZATION { get; set; }
        public string PICK_ROUTE_ID { get; set; }
        public string ROLE_ID { get; set; }
        public string USER_ID { get; set; }
        public string USER_NAME { get; set; }
    }
}
