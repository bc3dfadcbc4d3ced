/*
 * Turns pick details into order-line edit DTOs, one per SKU, and later writes the lines' ids back
 * onto the picks. ToDetailDTOs remembers which picks made each line. SetSPDLineId reads that map
 * after the lines have been given a LINE_ID, and it throws if ToDetailDTOs never ran, since the
 * map is still null.
 */
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service {

    public class GenerateShippingOrderDetailDTOProcess : IGenerateShippingOrderDetailDTOBySPDProcess {
        ShippingOrderService shippingOrderService;
        Dictionary<ShippingOrderDetailEditDTO, List<ShippingPickDetailQueryDTO>> relations;

        public GenerateShippingOrderDetailDTOProcess(ShippingOrderService shippingOrderService) {
            this.shippingOrderService = shippingOrderService;
        }

        public List<ShippingOrderDetailEditDTO> ToDetailDTOs(List<ShippingPickDetailQueryDTO> spds) {
            relations = new Dictionary<ShippingOrderDetailEditDTO, List<ShippingPickDetailQueryDTO>>();
            // The picks of one SKU_ID become one line: it copies the first pick, clears the
            // inventory key fields, sets ORDER_QTY to the summed allocated quantity (e.g. 5 + 7 =
            // 12) and zeroes the progress quantities.
            return spds.GroupBy(n => n.SKU_ID).Select(n => {
                var result = new ShippingOrderDetailEditDTO();
                var inv = n.First();
                result.Extend(inv);
                result.ClearNew(ModelMutilKeyFields.InvKeyFields);

                result.ORDER_QTY = n.Sum(m => m.ALLOCATED_QTY);
                result.STOCKUP_QTY = 0M;
                result.ALLOCATED_QTY = 0M;
                result.PICKED_QTY = 0M;
                result.SHIPPED_QTY = 0M;

                shippingOrderService.SetSkuInfo(result);
                relations.Add(result, n.ToList());
                return result;
            }).ToList();
        }

        public void SetSPDLineId() {
            foreach (var relation in relations) {
                var oDetail = relation.Key;
                foreach (var oDtl in relation.Value) {
                    oDtl.ORDER_LINE_ID = oDetail.LINE_ID;
                }
            }
        }
    }
}
