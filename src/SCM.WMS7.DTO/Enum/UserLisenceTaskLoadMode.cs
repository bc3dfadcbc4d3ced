namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Names the task load modes for user licences: OwnData and one Chinese-named mode.
    /// </summary>
    public enum UserLisenceTaskLoadMode
    {
        OwnData,
        指派任务,
    }
}
