using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.DTO.Other
{
    /// <summary>
    /// A notice to users about stock moved: the order, the kind of task, the SKU, from and to
    /// location, the container and the quantity.
    /// </summary>
    public class WMS7NoticeModel
    {
        public string orderNo { get; set; }

        public TaskModeType noticePath { get; set; }

        public string fromLoc { get; set; }

        public string skuId { get; set; }

        public string toLoc { get; set; }

        public string containerId { get; set; }

        public decimal? transQty { get; set; }
    }
}
