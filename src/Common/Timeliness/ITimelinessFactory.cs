/*
 * Creates an ITimeliness for a given timeliness calculation type string.
 */
namespace SCM.WMS7.Service.Common.Timeliness
{
    public interface ITimelinessFactory
    {
        ITimeliness Create(string timelinessCalculateType);
    }
}
