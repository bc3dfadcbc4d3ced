namespace SCM.WMS7.DTO.Exception
{
    /// <summary>
    /// Declares an interface with no members, so any type can implement it.
    /// </summary>
    public interface IBillingReceivableDetail
    {
    }
}
