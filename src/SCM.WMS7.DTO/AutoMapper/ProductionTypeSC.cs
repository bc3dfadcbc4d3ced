namespace SCM.WMS7.DTO.AutoMapper
{
    public static class ProductionTypeSC
    {
        public const string Manufacture = "Manufacture";
    }
}
