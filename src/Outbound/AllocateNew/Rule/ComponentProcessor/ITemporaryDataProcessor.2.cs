/*
 * Declares one parameterless ClearData method that releases data the implementer holds.
 */
namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor
{
    /// <summary>
    /// 问题编号278281523049480192
    /// </summary>
    public interface ITemporaryDataProcessor
    {
        void ClearData();
    }
}
