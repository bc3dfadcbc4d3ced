namespace SCM.WMS7.DTO.Excel
{
    /// <summary>
    /// Declares an empty SysPar class with no members.
    /// </summary>
    public class SysPar
    {
    }
}
