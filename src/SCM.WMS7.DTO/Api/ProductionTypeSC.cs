/*
 * Exposes one string constant; being const, its value is compiled into every caller.
 */
namespace SCM.WMS7.DTO.Api
{
    public static class ProductionTypeSC
    {
        public const string Manufacture = "Manufacture";
    }
}
