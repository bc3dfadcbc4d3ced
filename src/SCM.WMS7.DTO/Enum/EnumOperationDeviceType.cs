/*
 * Eight device kinds numbered 0 to 7; RF is 0 and 手持 is 7.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum EnumOperationDeviceType
    {
        RF,
        PC,
        Android,
        PDA,
        TOP,
        APP,
        Server,
        手持,
    }
}
