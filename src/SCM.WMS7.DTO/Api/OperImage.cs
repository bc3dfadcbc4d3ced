namespace SCM.WMS7.DTO.Api
{
    public static class OperImage
    {
        /// <summary>The extension of a file name with its dot (".jpg"); empty when it has none.</summary>
        public static string GetFileExt(string fileName)
        {
            return System.IO.Path.GetExtension(fileName ?? string.Empty);
        }
    }
}
