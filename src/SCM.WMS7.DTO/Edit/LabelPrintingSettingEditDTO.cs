namespace SCM.WMS7.DTO.Edit
{
    public class LabelPrintingSettingEditDTO
    {
        public string ID { get; set; }
    }
}
