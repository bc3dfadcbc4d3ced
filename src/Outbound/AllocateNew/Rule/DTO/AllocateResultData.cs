using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO {
    /// <summary>
    /// One allocation against one inventory row.
    /// </summary>
    public class AllocateResultData {
        public vinventory Inv { get; set; }

        public decimal AllocatedQty { get; set; }

        public pack_detail PackDetail { get; set; }

        /// <summary>
        /// 整件标识
        /// <para>Y: 拣货所有为整件</para>
        /// <para>N: 拣货所有为拆零件</para>
        /// <para>P: 拣货所有为整件和拆零件</para>
        /// </summary>
        public string WholeCaseFlag { get; set; }

        /// <summary>
        /// 整箱标识
        /// <para>Y: 按整件分摊箱数和零头数（如无整件，则箱数=0和零头数=0）</para>
        /// <para>N: 不按整件分摊箱数和零头数（箱数和零头数都设置为0）</para>
        /// </summary>
        public string WholePackSign { get; set; }

        public UDFSettingDTO Udf { get; set; }
    }
}
