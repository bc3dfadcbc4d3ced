/*
 * Options for assigning tasks by user; the nullable IsIncludeAuthUserArea can tell unset apart
 * from false, which the plain IsEmptyUserAreaAuthAll cannot.
 */
namespace SCM.WMS7.DTO.Api
{
    public class AssignTaskByUserLisenseOptions
    {
        public bool IsEmptyUserAreaAuthAll { get; set; }
        public bool? IsIncludeAuthUserArea { get; set; }
        public string TaskNumberName { get; set; }
    }
}
