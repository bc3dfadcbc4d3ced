namespace SCM.WMS7.DTO.Print
{
    public class EfEntityToDtoMappingAttribute
    {
        public string DtoTypes { get; set; }
    }
}
