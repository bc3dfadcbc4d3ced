/*
 * Carries a single application id string and nothing else about a login.
 */
namespace SCM.WMS7.DTO.Query.RWTasks
{
    public class LoginInfoDTO
    {
        public string AppId { get; set; }
    }
}
