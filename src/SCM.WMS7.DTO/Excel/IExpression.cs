namespace SCM.WMS7.DTO.Excel
{
    /// <summary>
    /// Declares an interface with no members, which any type can satisfy.
    /// </summary>
    public interface IExpression
    {
    }
}
