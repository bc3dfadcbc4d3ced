namespace SCM.WMS7.DTO.Enum.WorkBench
{
    public static class AssignSowingGridPortModel
    {
    }
}
