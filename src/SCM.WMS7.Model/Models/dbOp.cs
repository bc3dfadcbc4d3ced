namespace SCM.WMS7.Model.Models
{
    /// <summary>A repository over the database context of the current scope (another name for CrudRepositoryBase).</summary>
    public partial class dbOp : Quantum.FrameWorkCore.EFEx.CrudRepositoryBase
    {
    }
}
