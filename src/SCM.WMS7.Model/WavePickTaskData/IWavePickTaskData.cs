namespace SCM.WMS7.Model.WavePickTaskData
{
    /// <summary>A row a wave pick task can be generated from (whether one was generated is kept on the row).</summary>
    public interface IWavePickTaskData
    {
        /// <summary>Y once a wave pick task was generated for the row.</summary>
        string IS_GENERATED_TASK { get; set; }
    }
}
