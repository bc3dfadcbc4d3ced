/*
 * Is the header of a device interactive task, grouping its detail lines in Details with the
 * equipment, label, order, wave and priority they share.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class DeviceInterActiveTaskQueryDTO
    {
        public string DEVICE_INTERACTIVE_TASK_ID { get; set; }
        public string DEVICE_TYPE_STYLE { get; set; }
        /// <summary>
        /// Details is null until assigned, and nothing here syncs the header's EXECUTE_STATUS with
        /// each line's own.
        /// </summary>
        public List<DeviceInterActiveTaskDetailQueryDTO> Details { get; set; }
        public string EQUIPMENT_TYPE { get; set; }
        public int EXECUTE_STATUS { get; set; }
        public string LABEL_COLOR { get; set; }
        public string LABEL_CONTENT { get; set; }
        public string MODULE { get; set; }
        public string ORDER_ID { get; set; }
        public string TASK_TYPE { get; set; }
        public string WAVE_ID { get; set; }
        public string WH_GID { get; set; }
        public decimal? PRIORITY { get; set; }
    }
}
