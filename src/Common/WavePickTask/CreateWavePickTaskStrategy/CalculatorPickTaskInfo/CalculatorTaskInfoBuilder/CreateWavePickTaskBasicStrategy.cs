namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorTaskInfoBuilder
{
    public abstract class CreateWavePickTaskBasicStrategy
    {
    }
}
