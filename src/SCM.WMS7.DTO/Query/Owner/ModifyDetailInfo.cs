namespace SCM.WMS7.DTO.Query.Owner
{
    public class ModifyDetailInfo
    {
    }
}
