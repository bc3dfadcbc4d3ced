namespace SCM.WMS7.DTO.Other
{
    public class AttachmentValidationInfo
    {
        public string Id { get; set; }
        public string Operation { get; set; }
    }
}
