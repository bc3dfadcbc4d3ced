namespace SCM.WMS7.DTO.Api
{
    /// <summary>
    /// The system's name and running version, as IVersionService.GetVersion answers them.
    /// </summary>
    public class VersionDto
    {
        public string SysName { get; set; }

        public string SysVersion { get; set; }
    }
}
