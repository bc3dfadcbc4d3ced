// Stand-in for another system of the suite (SCM.Message.DTO.Enum), which can't be had: declared from its uses in src/.
namespace SCM.Message.DTO.Enum
{
    public enum EarlyWarningNoticeForm
    {
        File,
        Link,
    }
}
