/*
 * Pairs a serial number with its SKU, collection level and pack quantity; PACK_QTY is a
 * non-nullable decimal that reads 0 when unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class SerialNoCollectionConfirmDTO
    {
        public string COLLECTION_LEVEL { get; set; }
        public decimal PACK_QTY { get; set; }
        public string SERIAL_NO { get; set; }
        public string SKU_ID { get; set; }
    }
}
