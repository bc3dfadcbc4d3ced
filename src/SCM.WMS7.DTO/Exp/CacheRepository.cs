namespace SCM.WMS7.DTO.Exp
{
    /// <summary>
    /// Declares an empty CacheRepository class with no members.
    /// </summary>
    public class CacheRepository
    {
    }
}
