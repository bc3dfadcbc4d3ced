/*
 * Six topics numbered 0 to 5: ADD is 0, AddNew 1, UPDATE 5.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum OrderChangeTopic
    {
        ADD,
        AddNew,
        DeviceInteractive0,
        Modified,
        OrderChangeHistory1,
        UPDATE,
    }
}
