namespace SCM.WMS7.DTO.Query.Log
{
    public class AutoSendRFIDQrStatusJobParam
    {
    }
}
