namespace SCM.WMS7.DTO.SearchEntity
{
    /// <summary>
    /// Declares MODEL as a static class with no members, so it cannot be instantiated and holds no
    /// state.
    /// </summary>
    public static class MODEL
    {
    }
}
