/*
 * A plain pair of Id and Content strings, both null until set.
 */
namespace SCM.WMS7.DTO.Enum.Component
{
    public class ComponentContentDTO
    {
        public string Content { get; set; }
        public string Id { get; set; }
    }
}
