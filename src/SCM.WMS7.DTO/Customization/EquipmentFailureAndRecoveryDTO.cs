/*
 * Holds Equid, ID, TASK_ID, Reaso, Statu, OccurTimS and OccurTimE, all strings, so the occurrence
 * times are unparsed text.
 */
namespace SCM.WMS7.DTO.Customization
{
    public class EquipmentFailureAndRecoveryDTO
    {
        public string Equid { get; set; }
        public string ID { get; set; }
        public string OccurTimE { get; set; }
        public string Reaso { get; set; }
        public string Statu { get; set; }
        public string TASK_ID { get; set; }
        public string OccurTimS { get; set; }
    }
}
