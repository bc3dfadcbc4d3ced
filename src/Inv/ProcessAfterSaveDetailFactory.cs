namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// Holds no members; instances are not created through it here.
    /// </summary>
    public class ProcessAfterSaveDetailFactory
    {
    }
}
