namespace SCM.WMS7.DTO.Sort
{
    public class InvAdjDetailImportDTO
    {
    }
}
