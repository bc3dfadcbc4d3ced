/*
 * Plain data carriers with no behaviour. YYOptions holds shipping order and line identifiers, LPN,
 * pick quantity, locations, packaging and serial details. YYMoveBySkuParameters describes moving a
 * quantity of one SKU and lot from a source location, LPN and case to a target.
 */
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.Framework.Core.Extends;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.WebApp.Utility;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Response;
using SCM.WMS7.DTO.Request;
using System.Linq.Expressions;
using AutoMapper;

namespace SCM.WMS7.Service.Common.Processor.Customized.YY
{
    public class YYOptions
    {
        public string SHIPPING_ORDER_ID { get; set; }
        /// <summary>
        /// Nullable, so a line can be left unspecified.
        /// </summary>
        public decimal? LINE_ID { get; set; }
        /// <summary>
        /// Nullable like LINE_ID.
        /// </summary>
        public decimal? STOCK_LINE_ID { get; set; }
        /// <summary>
        /// Defaults to false when not set.
        /// </summary>
        public bool IS_NEXT { get; set; }
        public string LPN_ID { get; set; }
        /// <summary>
        /// Non-nullable, so it is 0 when not set.
        /// </summary>
        public decimal PICK_QTY { get; set; }
        /// <summary>
        /// 给药方式
        /// </summary>
        public string DRUG_ADMINISTRATION_CODE { get; set; }
        /// <summary>
        /// 未集齐订单明细(拣货明细)汇合位置
        /// </summary>
        public string LOC { get; set; }
        /// <summary>
        /// 未集齐订单明细(拣货明细)汇合位置
        /// </summary>
        public string LOC_CONVERGE { get; set; }

        /// <summary>
        /// 箱规
        /// </summary>
        public decimal? CASE_PACK_QTY { get; set; }

        /// <summary>
        /// 包装等级
        /// </summary>
        public string PACK_LEVEL { get; set; }

        /// <summary>
        /// 发货单位序列号
        /// </summary>
        public string SERIAL_NO { get; set; }


        /// <summary>
        /// Null unless assigned.
        /// </summary>
        public string RECEIPT_ID { get; set; }

    
        /// <summary>
        /// Defaults to false when not set.
        /// </summary>
        public bool IS_SERIAL_RECEIVING { get; set; }
    }


    public class YYMoveBySkuParameters
    {
        public string fromloc { get; set; }
        public string fromlpnid { get; set; }
        public string fromcaseid { get; set; }
        public string ownerid { get; set; }
        public string skuid { get; set; }
        /// <summary>
        /// This holds the lot attributes of the SKU being moved.
        /// </summary>
        public LotAttributeDTO skulot { get; set; }
        /// <summary>
        /// Defaults to 0 when not set.
        /// </summary>
        public decimal qty { get; set; }
        public string toloc { get; set; }
        public string tolpnid { get; set; }
        public string tocaseid { get; set; }
        /// <summary>
        /// Not initialised, so it stays null until a list is assigned.
        /// </summary>
        public List<string> userids { get; set; }
        public string moveid { get; set; }
    }
}
