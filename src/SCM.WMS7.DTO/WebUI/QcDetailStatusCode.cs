namespace SCM.WMS7.DTO.WebUI
{
    public enum QcDetailStatusCode
    {
        Complete,
        Open,
        Processing,
    }
}
