namespace SCM.WMS7.Service.Common.RelatedData
{
    public class GetPartner
    {
    }
}
