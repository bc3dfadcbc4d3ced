namespace SCM.WMS7.DTO.HandlingObject
{
    /// <summary>
    /// Declares an empty static class with no members.
    /// </summary>
    public static class DetailUdfs
    {
    }
}
