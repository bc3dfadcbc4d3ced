/*
 * Holds two area names as constants whose values match their names.
 */
namespace SCM.WMS7.DTO.Upload.RedisWork
{
    public static class OrderArea
    {
        public const string Reclamation = "Reclamation";
        public const string Sorting = "Sorting";
    }
}
