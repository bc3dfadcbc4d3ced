/*
 * Holds one label's type, content and color text with its GUID.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class LabelManageEditDTO
    {
        public string GUID { get; set; }
        public string LABEL_COLOR { get; set; }
        public string LABEL_CONTENT { get; set; }
        public string LABEL_TYPE { get; set; }
    }
}
