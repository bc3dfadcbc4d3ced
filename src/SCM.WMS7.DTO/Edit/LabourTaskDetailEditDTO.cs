/*
 * Holds one labour task detail; its status is an int while its type is a string.
 */
using SCM.WMS7.DTO.Enum;
namespace SCM.WMS7.DTO.Edit
{
    public class LabourTaskDetailEditDTO
    {
        public int LABOUR_STATUS_SC { get; set; }
        public int LABOUR_TASK_NO { get; set; }
        public string LABOUR_TYPE_SC { get; set; }
        public string LABOUR_USER_ID { get; set; }
        public string LABOUR_USER_NAME { get; set; }
    }
}
