/*
 * Treats the incoming attachment GUID as a shipping order id and replaces it with the id of a
 * packing row belonging to that order. If any lookup finds nothing, the GUID is left unchanged.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.Configration.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Linq;

namespace SCM.WMS7.Service.Common.Attachment.Convert
{
    public class ShippingPackingDataConvert : IAttachmentModuleDataConvert
    {
        private readonly CrudRepositoryBase repo;

        public ShippingPackingDataConvert(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }
        public void Convert(AttachmentInfoEditDTO attachmentInfo)
        {
            PrimaryKeyConvert(attachmentInfo);
        }

        /// <summary>
        /// 传递过来的数据要转成对应数据
        /// </summary>
        /// <param name="attachmentInfo"></param>
        private void PrimaryKeyConvert(AttachmentInfoEditDTO attachmentInfo)
        {
            var id = attachmentInfo?.GUID;
            // A null record or empty GUID means there is nothing to convert.
            if (string.IsNullOrEmpty(attachmentInfo?.GUID))
            {
                return;
            }
            // First confirms a shipping order with this id exists. Without one, the GUID stays as
            // given.
            var orderId = repo.GetQueryableByQuery<shipping_order>(w => w.SHIPPING_ORDER_ID == id, false).Select(s => s.SHIPPING_ORDER_ID).FirstOrDefault();
            if (orderId == null)
            {
                return;
            }
            // Takes the first packing row of the order. For example, order "O1" with packing "P1"
            // turns GUID "O1" into "P1".
            var guid = repo.GetQueryableByQuery<shipping_packing>(s => s.SHIPPING_ORDER_ID == orderId, false).Select(s => s.SHIPPING_PACKING_ID).FirstOrDefault();
            if (StringHelper.IsEmpty(guid))
            {
                return;
            }
            attachmentInfo.GUID = guid;
        }
    }
}
