namespace SCM.WMS7.Service.Common.ExtendThirdParty.GenerateParams
{
    /// <summary>
    /// A builder of the parameters for a third-party extension call (a stored procedure or an API).
    /// </summary>
    public interface IGenerateParams
    {
    }
}
