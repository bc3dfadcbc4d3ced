namespace SCM.WMS7.DTO.CreateContainer
{
    public static class PUTAWAY_TASK_STATUS
    {
    }
}
