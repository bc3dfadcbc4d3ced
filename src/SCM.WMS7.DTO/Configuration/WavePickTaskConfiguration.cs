using System;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.DTO.Configuration
{
    /// <summary>Settings of wave pick-task generation (one per scope).</summary>
    public class WavePickTaskConfiguration
    {
        /// <summary>
        /// In whole-LPN mode, the key that puts lots in one group (lots with the same key count as
        /// one lot), from the lot and its SKU; null means the lot's receipt and expiry dates.
        /// </summary>
        public Func<lot_attribute, sku, string> WholeLpnModeGroupFunc { get; set; }
    }
}
