/*
 * Validates and processes payment-terminal callbacks and checks outbound shipping reviews reported
 * by RF or weighing-scale devices. ProssPosReturnData checks the raw POS string, slices it into
 * fixed-width fields and scales the amount by 1/100. It then starts a background task to record
 * the response, and for pay transactions with a success code passes the order number and amount to
 * UpdateTorbezaZFInfo. The shipping review methods first run a parameter check, then compare pick
 * rows against the device number and picked quantity. Shared state is limited to the inherited
 * _repo, _unity, _wh, LoginUser and UserSSID members.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.UserSession;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 仓供体统一Service类
    /// </summary>
    public partial class TorbezaService : BaseService, ITorbezaService
    {
        /// <summary>
        /// 检查Pos机信息
        /// </summary>
        /// <param name="posInfo"></param>
        private void CheckPosInfo(PosInfo posInfo)
        {
            // Blank checks run before the whitelist checks, so a missing value gets its own
            // message; only AppType 00 or 01 and TransType 00 or 05 pass.
            if (string.IsNullOrEmpty(posInfo.AppType))
                throw new BusinessException("应用类型不能为空");
            if (string.IsNullOrEmpty(posInfo.TransType))
                throw new BusinessException("交易类型不能为空");
            if (!new List<string>() {  "00" ,"01"}.Contains(posInfo.AppType))
                throw new BusinessException("应用类型" + posInfo.AppType + "有误");
            if (!new List<string>() {"00", "05" }.Contains(posInfo.TransType))
                throw new BusinessException("交易类型" + posInfo.TransType + "有误");
        }
        /// <summary>
        /// 处理pos机返回的数据
        /// </summary>
        /// <param name="posInfo">PosInfo类</param>
        /// <returns></returns>
        public SyncResult ProssPosReturnData(PosInfo posInfo)
        {
            // IS_OK stays "N" unless every step below succeeds, and any exception is turned into
            // ERROR_MSG instead of propagating to the caller.
            SyncResult result = new SyncResult() { IS_OK = "N" };
            try
            {
                // This only requires PosReturnData to be non-empty; TransType is checked later by
                // the switch default.
                CheckPosAcceptInfo(posInfo);
                PosTransReponseRecordEditDTO posReponseData = OrgnizationPosReponseData(posInfo);
                decimal amount = 0;
                // A blank or non-numeric field leaves the amount at 0; for example "000000012345"
                // parses to 12345 and becomes 123.45 after the division below.
                amount = decimal.TryParse(posReponseData.ACTUAL_PAY_AMOUNT, out amount) ? decimal.Parse(posReponseData.ACTUAL_PAY_AMOUNT) : amount;
                posReponseData.ActualPayAmount = amount / 100;
                // OTHER_INFO is filled before business processing, so the parsed response is still
                // returned when the switch or ProcessPayReponseData throws.
                result.OTHER_INFO = Newtonsoft.Json.JsonConvert.SerializeObject(posReponseData);

                // The task context is captured on the calling thread and applied inside the task,
                // while the user, session and warehouse are passed explicitly. Recording starts
                // before the switch and is not awaited, so failed payments and unknown transaction
                // types are recorded too.
                Quantum.FrameWorkCore.CommonModels.TaskContext task = new Quantum.FrameWorkCore.CommonModels.TaskContext();
                new ScopedTask(() =>
                {
                    task.SetTaskContext();
                    AsyncRecordPosResponseData(posReponseData, LoginUser, UserSSID, _wh);
                }).Start();
                switch (posInfo.TransType)
                {
                    // "00" runs payment business processing, "05" only records the response, and
                    // any other code throws so the result stays "N".
                    case "00":
                        //业务处理
                        ProcessPayReponseData(posInfo, posReponseData);
                      break;       
                    case "05":
                        break;
                    default:
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("交易类型" + posInfo.TransType + "有误");

                }
                result.IS_OK = "Y";
            }
            catch (Exception ex)
            {
                result.ERROR_MSG = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 组装Pos机返回数据
        /// </summary>
        /// <returns></returns>
        private PosTransReponseRecordEditDTO OrgnizationPosReponseData(PosInfo posInfo)
        {
            // The layout is contiguous fixed-width, with each start equal to the previous start
            // plus its length: BANK_CARD_NO at 6 for 20 ends where BILL_NO starts at 26. The last
            // field, C_TO_B_ORDER_STATUS, ends at 772+20=792. RECORD_DATE keeps only the date
            // part.
            return new PosTransReponseRecordEditDTO()
            {
                RECORD_DATE = DateTime.Now.Date,
                RETURN_CODE = CommonMethod.DataSubString(posInfo.PosReturnData,0,2),//返回码00-成功 其它失败
                BANK_NO = CommonMethod.DataSubString(posInfo.PosReturnData, 2, 4),//银行机构号
                BANK_CARD_NO = CommonMethod.DataSubString(posInfo.PosReturnData, 6, 20),//银行卡号
                BILL_NO = CommonMethod.DataSubString(posInfo.PosReturnData, 26, 6),//交易凭证号
                ACTUAL_PAY_AMOUNT = CommonMethod.DataSubString(posInfo.PosReturnData, 32, 12),//实际付款
                ERROR_MSG = CommonMethod.DataSubString(posInfo.PosReturnData, 44, 40),  //错误信息
                STORE_NO = CommonMethod.DataSubString(posInfo.PosReturnData, 84, 15),    //商户号
                CLIENT_NO = CommonMethod.DataSubString(posInfo.PosReturnData, 99, 8),    //终端号
                LOT = CommonMethod.DataSubString(posInfo.PosReturnData, 107, 6),           //批次号
                TRANS_DATE = CommonMethod.DataSubString(posInfo.PosReturnData, 113, 4),     //交易日期
                TRANS_TIME = CommonMethod.DataSubString(posInfo.PosReturnData, 117, 6),        //交易时间
                TRANS_REF_NO = CommonMethod.DataSubString(posInfo.PosReturnData, 123, 12),   //交易参考号
                AUTH_NO = CommonMethod.DataSubString(posInfo.PosReturnData, 135, 6),            //授权号
                AUDIT_DATE = CommonMethod.DataSubString(posInfo.PosReturnData, 141, 4),            //清算日期
                LRC_CHECK = CommonMethod.DataSubString(posInfo.PosReturnData, 145, 3),                //LRC校验
                DISCOUNT_AMOUNT = CommonMethod.DataSubString(posInfo.PosReturnData, 148, 12), //优惠金额
                CARD_TYPE = CommonMethod.DataSubString(posInfo.PosReturnData, 160, 2),              //卡类型
                DISCOUNT_COMMENT = CommonMethod.DataSubString(posInfo.PosReturnData, 162, 200), //优惠信息
                THREE_PLATFORM = CommonMethod.DataSubString(posInfo.PosReturnData, 362, 50),     //第三方平台流水号
                BANK_ORDER_NO = CommonMethod.DataSubString(posInfo.PosReturnData, 412, 50),           //银行订单号
                ERP_ORDER_NO = CommonMethod.DataSubString(posInfo.PosReturnData, 462, 50),               //业务订单号
                PAY_MODE = CommonMethod.DataSubString(posInfo.PosReturnData, 512, 1),                         //0 网银 1 支付宝，2微信
                SEARCH_RESULT_STATUS = CommonMethod.DataSubString(posInfo.PosReturnData, 513, 1),    //询问的时的结果状态
                SEARCH_RESULT_DESC = CommonMethod.DataSubString(posInfo.PosReturnData, 514, 50),  //询问时候结果描述
                C_TO_B_QRCODE = CommonMethod.DataSubString(posInfo.PosReturnData, 564, 200),    //二维码
                C_TO_B_DATE = CommonMethod.DataSubString(posInfo.PosReturnData, 764, 8), //Cbo日期
                C_TO_B_ORDER_STATUS = CommonMethod.DataSubString(posInfo.PosReturnData, 772, 20), //Cbo订单状态,INPROCESS-处理中，CLOSED-交易关闭，SUCCESS-交易成功，CLOSING-清算处理中
                ACCEPT_DATA = posInfo.PosReturnData,                     //Pos返回数据
                REQUEST_GUID = posInfo.RequestGUID
            };
        }

        /// <summary>
        /// 处理pos返回业务数据
        /// </summary>
        /// <param name="posInfo"></param>
        /// <param name="posReponseData"></param>
        private void ProcessPayReponseData(PosInfo posInfo, PosTransReponseRecordEditDTO posReponseData)
        {
            // Any return code other than "00" throws, so the caller sees IS_OK "N" even though the
            // response is still recorded by the background task.
            if (posReponseData.RETURN_CODE != "00")
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("支付失败,不做业务数据处理");

            // If the terminal sent back no order number, the receivable/payable id from the
            // request is used as the order to update.
            posReponseData.ERP_ORDER_NO = string.IsNullOrEmpty(posReponseData.ERP_ORDER_NO) ? posInfo.ReceivablePayableId : posReponseData.ERP_ORDER_NO;

            // ActualPayAmount is always assigned in ProssPosReturnData before this method runs, so
            // .Value has a value on this path.
            UpdateTorbezaZFInfo(posReponseData.ERP_ORDER_NO, posReponseData.ActualPayAmount.Value);
        }

        /// <summary>
        /// 检查Pos机返回信息
        /// </summary>
        /// <param name="posInfo"></param>
        private void CheckPosAcceptInfo(PosInfo posInfo)
        {
            if (string.IsNullOrEmpty(posInfo.PosReturnData))
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("Pos返回数据为空");
        }

        /// <summary>
        /// 获取Pos机接口地址
        /// </summary>
        /// <returns></returns>
        public string GetPosPayUrl(string sysSettingId)
        {
            // The URL always comes from the fixed setting key through the settings cache; null is
            // returned when that setting is absent.
            Common.Cache.CacheSysSetting settingCache = new Common.Cache.CacheSysSetting(_unity);

            var posUrl = settingCache.GetSetting("SYS-ZC-00006");

            return posUrl?.VALUE;
        }

        /// <summary>
        /// 进行发货复核动作（RF电子称动作）
        /// </summary>
        public void ShippingReview(ShippingReview dto)
        {
            // Validation runs outside the try block, so parameter errors are thrown without
            // writing an event log.
            CheckShippingReview(dto);

            try
            {
                // Pick details are limited to the given orders and the scanned pallet; PICK_UDF4
                // holds the device number checked next.
                var pickLists = _repo.GetByQuery<shipping_pick_detail>(q => dto.SHIPPING_ORDER_IDS.Contains(q.SHIPPING_ORDER_ID) && q.LPN_ID == dto.LPN_ID);
                if (pickLists == null || !pickLists.Any())
                {
                    throw new BusinessException("未查询到对应的拣货信息");
                }
                // A single row bound to another device rejects the whole review.
                if (pickLists.Where(w => w.PICK_UDF4 != dto.EQUIPMENT_NO).ToList().Any())
                {
                    throw new BusinessException("扫描托盘对应的设备不是当前设备");
                }
            }
            catch (Exception ex)
            {

                // User and session are read on the calling thread and handed to the log task,
                // which gets the warehouse from its own context.
                DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
                var userssid = UserContext.GetUserSessionID();
                ScopedTask.Run(t =>
                {
                    MessageTool.SaveEventLog("WMS", C.R("中储发货复核异常"), JsonConvert.SerializeObject(dto), user, userssid, null, null, null, null, CommonMethod.GetWh(t),false,false);
                });
                // The exception is rethrown after the log task is scheduled, so callers still
                // receive the original business error.
                throw ex;
            }

        }

        /// <summary>
        /// 电子称回写复核方法
        /// </summary>
        public void ShippingReviewDJShipped(ShippingReview dto)
        {
            CheckShippingReviewDJShipped(dto);

            // Unlike ShippingReview, this filters on the device inside the query and ignores the
            // pallet.
            var pickLists = _repo.GetByQuery<v_shipping_pick_list>(q => dto.SHIPPING_ORDER_IDS.Contains(q.SHIPPING_ORDER_ID)&&q.PICK_UDF4==dto.EQUIPMENT_NO);
            if (pickLists == null || !pickLists.Any())
            {
                throw new BusinessException("未查询到对应的拣货信息");
            }

            // Every row needs a numeric, non-zero LOT_ATTR02, which keeps the division on the next
            // line from failing.
            if (pickLists.Any(s => !decimal.TryParse(s.LOT_ATTR02, out decimal lotUnit) || lotUnit == 0))
                throw new BusinessException("拣货信息批次属性02为空或无效");
            // Each row contributes floor(PICKED_QTY / LOT_ATTR02) blocks before summing, so
            // partial blocks are dropped per row: two rows of 25 at unit 10 give 2+2=4, not 5.
            decimal pickedQty = pickLists.Sum(s=> Math.Floor( (s.PICKED_QTY) / decimal.Parse(string.IsNullOrEmpty(s.LOT_ATTR02) ? "0" : s.LOT_ATTR02)));
            // A QTY equal to the computed block count is accepted.
            if (dto.QTY > pickedQty)
                throw new BusinessException("复核量大于拣货量");
        }

        /// <summary>
        /// 发送复核消息
        /// </summary>
        public void SendReviewMessage(List<shipping_equipment_detail> list)
        {
            // An empty list returns at once; a null list would throw on Count.
            if (list.Count == 0)
                return;

            // Orders and non-blank device numbers are deduplicated and used as filters, with null
            // passed for the other two filters.
            var orderIds = list.Select(c => c.SHIPPING_ORDER_ID).Distinct().ToList();

            var deviceNos = list.Where(x => !string.IsNullOrEmpty(x.EQUIPMENT_NO)).Select(c => c.EQUIPMENT_NO).Distinct().ToList();

            var vlist = GetVshippingEquipmentList(orderIds, null, deviceNos, null);

            // Each view row is logged as JSON in its own background task.
            foreach (var item in vlist)
                new ScopedTask(() =>
                {
                    MessageTool.SaveEventLog("WMS", C.R("中储-出库设备复核"), JsonConvert.SerializeObject(item),
                        LoginUser, UserSSID, null, null, null, null, _wh, false, false);
                }).Start();
        }

        #region 检查

        /// <summary>
        /// 检查复核参数
        /// </summary>
        private void CheckShippingReview(ShippingReview dto)
        {
            // Only this check requires LPN_ID, because ShippingReview filters pick rows by pallet.
            if (dto == null)
            {
                throw new BusinessException("复核参数不能为空");
            }
            if (dto.SHIPPING_ORDER_IDS == null || !dto.SHIPPING_ORDER_IDS.Any())
            {
                throw new BusinessException("出库订单不能为空");
            }
            if (string.IsNullOrEmpty(dto.EQUIPMENT_NO))
            {
                throw new BusinessException("设备号不能为空");
            }
            if (string.IsNullOrEmpty(dto.LPN_ID))
            {
                throw new BusinessException("托盘号不能为空");
            }
        }
        /// <summary>
        /// 检查复核参数
        /// </summary>
        private void CheckShippingReviewDJShipped(ShippingReview dto)
        {
            if (dto == null)
            {
                throw new BusinessException("复核参数不能为空");
            }
            if (dto.SHIPPING_ORDER_IDS == null || !dto.SHIPPING_ORDER_IDS.Any())
            {
                throw new BusinessException("出库订单不能为空");
            }
            if (string.IsNullOrEmpty(dto.EQUIPMENT_NO))
{ throw new BusinessException("设备号不能为空"); }
            // QTY is the block count compared against picked blocks in ShippingReviewDJShipped, so
            // it must be positive.
            if (dto.QTY<=0)
            {
                throw new BusinessException("块数必须大于0");
            }
        }
        /// <summary>
        /// 检查复核参数
        /// </summary>
        private void CheckShippedByEquipment(ShippingReview dto)
        {
            // Checks orders and device only, with no pallet or quantity requirement.
            if (dto == null)
            {
                throw new BusinessException("复核参数不能为空");
            }
            if (dto.SHIPPING_ORDER_IDS == null || !dto.SHIPPING_ORDER_IDS.Any())
            {
                throw new BusinessException("出库订单不能为空");
            }
            if (string.IsNullOrEmpty(dto.EQUIPMENT_NO))
            {
                throw new BusinessException("设备号不能为空");
            }
           
        }
        #endregion
    }
}
