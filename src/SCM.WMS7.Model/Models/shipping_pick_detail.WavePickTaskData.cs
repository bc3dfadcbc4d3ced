using SCM.WMS7.Model.WavePickTaskData;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The row as wave pick task data (IS_GENERATED_TASK is a column of the row).</summary>
    public partial class shipping_pick_detail : IWavePickTaskData
    {
    }
}
