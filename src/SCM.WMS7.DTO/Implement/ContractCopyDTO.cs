namespace SCM.WMS7.DTO.Implement
{
    public class ContractCopyDTO
    {
    }
}
