// Stand-in for the outside library AutoGenerateInfo.FrameWorkCore.CommonControl.ModelDto, which no registry serves: declared from its uses in src/.
namespace AutoGenerateInfo.FrameWorkCore.CommonControl.ModelDto
{
    public class MaintenanceOrderEnum
    {
        public enum MaintenanceOrderStatusEnum
        {
            CREATE,
        }
    }
}
