namespace SCM.WMS7.Service.Outbound.LoadOrder
{
    /// <summary>
    /// Options that control how orders are loaded.
    /// </summary>
    public class LoadOrderOptions
    {
        public bool IsDirectLoad { get; set; }
        public bool IsIgnoreLoadStatusAddDetail { get; set; }

        /// <summary>
        /// The SKU the pick lines are loaded for; its description becomes the load lines' ITEMDESC.
        /// </summary>
        public SCM.WMS7.Model.Models.sku Item { get; set; }

        /// <summary>
        /// The load wave number written to the load lines (WAVE_NBR).
        /// </summary>
        public string LoadWaveNumber { get; set; }
    }

}
