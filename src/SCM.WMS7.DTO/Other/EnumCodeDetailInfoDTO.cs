/*
 * One enum entry: an int CODE with its name and description.
 */
namespace SCM.WMS7.DTO.Other
{
    public class EnumCodeDetailInfoDTO
    {
        public int CODE { get; set; }
        public string DESCRIPTION { get; set; }
        public string NAME { get; set; }
    }
}
