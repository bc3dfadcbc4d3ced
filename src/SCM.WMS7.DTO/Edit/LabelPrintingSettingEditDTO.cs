namespace SCM.WMS7.DTO.Edit
{
    public class LabelPrintingSettingEditDTO
    {
        public int ID { get; set; }
    }
}
