/*
 * Carries a dolly code, a task id and type, an end area, a production line, a warehouse id and one
 * UDF, all strings.
 */
namespace SCM.WMS7.DTO.Customization.JALROTOR
{
    public class DollyBusinessHandleDTO
    {
        public string DOLLY_CODE { get; set; }
        public string END_AREA { get; set; }
        public string PRODUCTION_LINE { get; set; }
        public string TASK_ID { get; set; }
        public string TASK_TYPE { get; set; }
        public string UDF1 { get; set; }
        public string WH_ID { get; set; }
    }
}
