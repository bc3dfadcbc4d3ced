namespace SCM.WMS7.DTO.Edit
{
    public class HandLabelOrderEditDTO
    {
        public string HANDLABEL_ID { get; set; }
    }
}
