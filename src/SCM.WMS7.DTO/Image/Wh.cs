namespace SCM.WMS7.DTO.Image
{
    /// <summary>
    /// Declares a static class holding no fields or methods.
    /// </summary>
    public static class Wh
    {
    }
}
