/*
 * Names workbench task assignment ways: Empty, SkuSimilarity and one Chinese-named member.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum WorkBenchTaskAssignmentWay
    {
        Empty,
        SkuSimilarity,
        相似度,
    }
}
