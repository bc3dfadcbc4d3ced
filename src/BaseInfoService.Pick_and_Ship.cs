/*
 * Three shipping entry points for a picking order (pallet, case and single SKU) each pass their
 * one identifier into its own position of a single PickAndShip call. The first argument is always
 * false, and every unused identifier slot gets an empty string. Each returns whatever string
 * PickAndShip produces, so all checks, stock moves and messages come from that shared method.
 */
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using Autofac;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Outbound.interfaces;
using SCM.WMS7.Service.Outbound;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Log.DTO;
using SCM.WMS7.DTO.Query.DC;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region ShipByLPN
        /// <summary>
        /// 分拣单 发货  按拖盘出库
        /// </summary>
        /// <param name="shippingorderid">分拣单id</param>
        /// <param name="fromloc">推荐分拣库位</param>
        /// <param name="lpnid">实际</param>
        /// <param name="wh"></param>
        public string ShipByLPN(string shippingorderid, string fromloc, string lpnid,  WHConfigQueryDTO wh, string externalid = "")
        {
            // Pallet path: the LPN id is the ninth argument; case, SKU, lot and quantity are empty
            // or null.
            return PickAndShip(false, shippingorderid, fromloc, "", "", "", null, "", lpnid, "", "", wh, externalid);
        }

        #endregion

        #region ShipByCase
        /// <summary>
        /// 分拣单 发货 按箱出库
        /// </summary>
        /// <param name="shippingorderid">分拣单id</param>
        /// <param name="fromloc">推荐分拣库位</param>
        /// <param name="caseid">实际</param>
        /// <param name="wh"></param>
        public string ShipByCase(string shippingorderid, string fromloc, string caseid,  WHConfigQueryDTO wh, string externalid = "")
        {
            // Case path: the case id goes in the fifth argument, with the LPN slot left empty.
            return PickAndShip(false, shippingorderid, fromloc, "", caseid, "", null, "", "", "", "", wh, externalid);
        }

        #endregion

        #region ShipBySKU
        /// <summary>
        /// 分拣单 发货 按件出库
        /// </summary>
        /// <param name="shippingorderid">分拣单id</param>
        /// <param name="fromloc">推荐分拣库位</param>
        /// <param name="skuid">实际</param>
        /// <param name="qty">实际</param>
        /// <param name="wh"></param>
        public string ShipBySku(string shippingorderid, string fromloc, string skuid, LotAttributeDTO skulot,
            string qty,  WHConfigQueryDTO wh, string externalid = "")
        {
            // Piece path: SKU id, lot attributes and quantity text fill the sixth to eighth
            // arguments; qty stays a string here and is passed through unparsed.
            return PickAndShip(false, shippingorderid, fromloc, "", "", skuid, skulot, qty, "", "", "", wh, externalid);
        }
        #endregion
    }
}
