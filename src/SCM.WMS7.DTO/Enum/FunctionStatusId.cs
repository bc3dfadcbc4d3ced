/*
 * Three ids: WaveTemplate 0, WaveTemplateSotting 1, AutoWave 2.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum FunctionStatusId
    {
        WaveTemplate,
        WaveTemplateSotting,
        AutoWave,
    }
}
