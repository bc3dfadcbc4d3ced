/*
 * Turns one dynamically typed receipt detail row into a ReceiptDetailSummaryOfReturnTypeDTO by
 * copying its unit, SKU, case, pack and quantity values and grouping its lot fields into a nested
 * LotAttributeEditDTO.
 */
using System.Collections.Concurrent;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using SCM.Contract.WMS7;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Api.Response;
using SCM.Contract.ConvertValue;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.CustomsDeclaration.SYDATEC;
using SCM.WMS7.DTO.Display;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.CustomsDeclaration.DRAVOLIX;
using System.Data.SqlTypes;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SYDATECService
    {
        /// <summary>
        /// Because the parameter is dynamic, each member is looked up at run time; a missing
        /// property or a value that cannot be assigned to the DTO property's type throws then
        /// rather than at compile time.
        /// </summary>
        private ReceiptDetailSummaryOfReturnTypeDTO GetReceiptDetailSummaryOfReturnType(dynamic receiptDetail)
        {
            // Only five lot fields go into LOT; any other LotAttributeEditDTO properties keep
            // their defaults.
            ReceiptDetailSummaryOfReturnTypeDTO createDto = new ReceiptDetailSummaryOfReturnTypeDTO()
            {
                UOM_ID = receiptDetail.UOM_ID,
                EA_UOM_ID = receiptDetail.EA_UOM_ID,
                SKU_ID = receiptDetail.SKU_ID,
                CASE_ID = receiptDetail.CASE_ID,
                PACK_ID = receiptDetail.PACK_ID,
                LOT = new LotAttributeEditDTO
                {
                    EXTERNAL_LOT = receiptDetail.EXTERNAL_LOT,
                    LOT_ATTR01 = receiptDetail.LOT_ATTR01,
                    LOT_ATTR02 = receiptDetail.LOT_ATTR02,
                    PRODUCE_DATE = receiptDetail.PRODUCE_DATE,
                    EXPIRE_DATE = receiptDetail.EXPIRE_DATE
                },
                EXPECTED_QTY = receiptDetail.EXPECTED_QTY,
                RECEIVED_QTY = receiptDetail.RECEIVED_QTY,
                REJECTED_QTY = receiptDetail.REJECTED_QTY
            };
            // The quantities are copied unchanged, with no totals or differences computed.
            return createDto;
        }
    }
}
