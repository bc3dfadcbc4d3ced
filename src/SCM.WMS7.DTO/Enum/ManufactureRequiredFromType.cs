namespace SCM.WMS7.DTO.Enum
{
    public enum ManufactureRequiredFromType
    {
        FromSo,
        FromManufacture,
    }
}
