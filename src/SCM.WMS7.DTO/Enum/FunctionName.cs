/*
 * Sixteen function names numbered 0 to 15 by position: GeneralPutawayTask 0, Wave 2, CreateWave
 * 13, SearchWaveOrderData 15; Wave and WaveMake are separate values.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum FunctionName
    {
        GeneralPutawayTask,
        QcCreateUdfDeviceTask,
        Wave,
        ContainerPick,
        指派波次集货位规则,
        WaveAllocate,
        ShippingWave,
        SplitAndCreateWave,
        AssignWaveLocConverge,
        CreateWavePickTask,
        WaveAutoAllocate,
        FilterSpitWaveOrder,
        WaveMake,
        CreateWave,
        WaveAllocateAndTask,
        SearchWaveOrderData,
    }
}
