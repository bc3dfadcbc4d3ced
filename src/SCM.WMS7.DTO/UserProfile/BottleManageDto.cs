using SCM.WMS7.DTO.UserProfile;
namespace SCM.WMS7.DTO.Query
{
    public class BottleManageDto
    {
    }
}
