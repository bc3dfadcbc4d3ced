using SCM.WMS7.DTO.Other;
namespace SCM.WMS7.DTO.Edit
{
    public class MaintenanceTrackingDetailEditDTO1
    {
    }
}
