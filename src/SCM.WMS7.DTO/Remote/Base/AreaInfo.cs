/*
 * Names an area and lists its SKUs as AreaInfoSku owner and SKU pairs.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Remote.Base
{
    public class AreaInfo
    {
        public string AREA_ID { get; set; }
        public string AREA_NAME { get; set; }
        public List<AreaInfoSku> SKUS { get; set; }
    }
}
