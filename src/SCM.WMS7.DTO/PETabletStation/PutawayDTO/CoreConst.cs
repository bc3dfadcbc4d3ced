namespace SCM.WMS7.DTO.PETabletStation.PutawayDTO
{
    public static class CoreConst
    {
    }
}
