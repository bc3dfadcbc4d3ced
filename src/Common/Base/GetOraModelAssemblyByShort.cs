namespace SCM.WMS7.Service.Common.Base
{
    public class GetOraModelAssemblyByShort
    {
    }
}
