namespace SCM.WMS7.DTO.Enum.Common.Enum
{
    public class RecInfoDTOAPINew
    {
    }
}
