// Stand-in for the outside library AutoGenerateInfo.FrameWorkCore.CommonControl.ModelDto, which no registry serves: declared from its uses in src/.
namespace AutoGenerateInfo.FrameWorkCore.CommonControl.ModelDto
{
    public class MaintenanceOrderEnum
    {
        public enum MaintenanceOrderStatusEnum
        {
            /// <summary>Open: the status a new order and its lines start in.</summary>
            CREATE = 10,
        }
    }
}
