namespace SCM.WMS7.DTO.Query
{
    public struct LocationQueryDTO
    {
    }
}
