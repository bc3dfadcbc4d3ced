namespace SCM.WMS7.Service.Common.Repository.RepositoryCondition
{
    public class InvSummayQty
    {
    }
}
