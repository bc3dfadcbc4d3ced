namespace SCM.WMS7.DTO.CustomsDeclaration.Solviria
{
    public interface IConfigRelatedData
    {
        object GetWarehouseConfig(string wH_GID);
    }
}
