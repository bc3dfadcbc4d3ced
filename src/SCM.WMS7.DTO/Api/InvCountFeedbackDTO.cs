namespace SCM.WMS7.DTO.Api
{
    public class InvCountFeedbackDTO
    {
        public int invCount { get; set; }
        public string invCountDetail { get; set; }
    }
}
