namespace SCM.WMS7.DTO.Edit
{
    public class DeviceInterActiveTaskEditDTO
    {
        public string DEVICE_INTERACTIVE_TASK_ID { get; set; }
        public string WAVE_ID { get; set; }
    }
}
