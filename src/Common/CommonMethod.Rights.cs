/*
 * Loads a login user's authorization lists (warehouses, owners, customers, vendors and service
 * providers) from remote proxies and caches them on the user object. It also picks the session's
 * working warehouse and reads the area-authorization switch. Each GetCheck* method fetches only
 * while its cached list is still null, so later calls reuse what is on the user object. The owner,
 * customer, vendor and carrier checks also need a matching code in the user's comma-separated
 * USER_AUTHORITY_ALL. GetExtRight runs all five checks in turn, and SetWarehouseToSession builds
 * on the warehouse check.
 */
using SCM.RoleManage.DTO.Model;
using System;
using Quantum.Framework;
using System.Collections.Generic;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Proxy.CBA;
using Quantum.FrameWorkCore;
using SCM.WMS7.Service.Common.Cache;
using System.Linq;
using SCM.RoleManage.DTO;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.Contract.RoleManage.IService.Proxy;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {
        /// <summary>
        /// 设置默认仓库
        /// </summary>
        public static void SetWarehouseToSession()
        {
            // Once the flag is "Y", the method returns immediately and the session warehouse is
            // never recomputed.
            if (SessionEx.NewInstanceEachCall.GetSession<string>("IS_SET_WmsWareHouses") != null && SessionEx.NewInstanceEachCall.GetSession<string>("IS_SET_WmsWareHouses") == "Y") return;
            // A warehouse already placed in the session is kept as is. Only the flag is set, so
            // BACKUP_WmsWareHouses is not written and SetConvertWhModel is not called on this
            // path.
            if (SessionEx.NewInstanceEachCall.GetSession<DTO_WMS_WAREHOUSE_INFO>("WmsWareHouses") != null)
            {
                //将LOGIN标识设置为Y标识
                SessionEx.NewInstanceEachCall.SetSession("IS_SET_WmsWareHouses", "Y");
                return;
            }

            // 获取该用户可见的仓库列表
            var wareHouses = GetCheckWmsWareHousesRight(UserContext.GetLoginUser()).GetListWmsWareHouses();

            // 获取设置为第三方物流的仓库
            var whThridparty = GetThridWhconfigs();

            if (!StringHelper.IsEmpty(whThridparty))
            {
                // 设置了第三方物流的仓库不可操作
                wareHouses?.RemoveAll(w => whThridparty.Any(t => t.WH_GID == w.WH_GID));
            }

            // This also fires when filtering removed everything, for example when a user's only
            // two warehouses are both configured as third-party.
            if (wareHouses == null || !wareHouses.Any())
            {
                throw new Exception("用户授权仓库列表为空");
            }

            // The first warehouse flagged exactly "Y" wins, in list order.
            DTO_WMS_WAREHOUSE_INFO wms = wareHouses.FirstOrDefault(w => w.IS_DEFAULT == "Y");
            if (wms == null)
            {
                // 如果没有设置默认仓库 那默认取第一个
                wms = wareHouses.First();
            }

            // Both session keys receive the same chosen warehouse object.
            SessionEx.NewInstanceEachCall.SetSession("WmsWareHouses", wms);
            SessionEx.NewInstanceEachCall.SetSession("BACKUP_WmsWareHouses", wms);
            //将LOGIN标识设置为Y标识
            SessionEx.NewInstanceEachCall.SetSession("IS_SET_WmsWareHouses", "Y");

            SetConvertWhModel(wms);
        }

        public static DTO_LOGIN_USER_INFO GetCheckWmsWareHousesRight(DTO_LOGIN_USER_INFO loginUser)
        {
            // An empty proxy result is not stored, so the list stays null and the next call
            // queries the proxy again.
            if (loginUser.GetListWmsWareHouses() == null)
            {
                var wareHouses = UserInfoServiceProxy.GetInstance().GetWmsWareHouses(loginUser.UserID);
                //验证仓库中是否有值
                if (wareHouses.Count > 0)
                {
                    loginUser.SetListWmsWareHouses(wareHouses);
                }
            }

            if (loginUser.GetListWHRight() == null)
            {
                // This list is fetched by UserInfoId, while the visible-warehouse list above uses
                // UserID. Every row becomes a WAREHOUSE_RIGHT with IS_AUTHORIZATION forced to "Y".
                List<user_warehouse> whLst = UserInfoServiceProxy.GetInstance().GetUserWHByUserInfoID(loginUser.UserInfoId.ToString());
                if (whLst != null && whLst.Count > 0)
                {
                    List<WAREHOUSE_RIGHT> whRightLst = new List<WAREHOUSE_RIGHT>();
                    foreach (var w in whLst)
                    {
                        WAREHOUSE_RIGHT wr = new WAREHOUSE_RIGHT();
                        wr.WH_GID = w.WH_GID;
                        wr.WH_ID = w.WH_ID;
                        wr.IS_AUTHORIZATION = "Y";
                        wr.IS_DEFAULT = w.IS_DEFAULT;
                        whRightLst.Add(wr);
                    }
                    loginUser.SetListWHRight(whRightLst);
                }
            }
            return loginUser;
        }

        public static DTO_LOGIN_USER_INFO GetCheckOwnerRight(DTO_LOGIN_USER_INFO loginUser)
        {
            // Codes must match whole tokens after splitting on commas. For "10,30", the owner and
            // vendor lists are fetched and the customer and carrier lists are skipped. For "10,
            // 20", the token " 20" does not match "20".
            var authGroup = loginUser.USER_AUTHORITY_ALL != null ? loginUser.USER_AUTHORITY_ALL.Split(",").ToList() : new List<string>();
            if (authGroup.Contains("10")) //货主\供应商
            {
                if (loginUser.GetListOwnerRight() == null)
                {
                    var res = SCMRoleManageClinet.GetInstance().GetUserOwnerRight(loginUser);
                    // Unlike the vendor and customer checks, an empty owner result is not cached,
                    // so it is fetched again on the next call.
                    if (res != null && res.Any())
                    {
                        // The ID string list and the full right list are set together, so callers
                        // can use either one.
                        loginUser.SetListOwnerRightString(res.Select(s => s.OWNER_ID).ToList());
                        loginUser.SetListOwnerRight(res);
                    }
                }
            }
            return loginUser;
        }

        public static DTO_LOGIN_USER_INFO GetCheckCustomerRight(DTO_LOGIN_USER_INFO loginUser)
        {
            var authGroup = loginUser.USER_AUTHORITY_ALL != null ? loginUser.USER_AUTHORITY_ALL.Split(",").ToList() : new List<string>();
            if (authGroup.Contains("20"))
            {
                if (loginUser.GetListCustomerRight() == null)
                {
                    var res = UserInfoServiceProxy.GetInstance().GetUserCustomerByUserInfoID(loginUser.UserInfoId.ToString());
                    // A non-null but empty result is still cached as an empty list, which stops
                    // further fetches for this user.
                    if (res != null)
                    {
                        List<CUSTOMER_RIGHT> lst = new List<CUSTOMER_RIGHT>();
                        foreach (var s in res)
                        {
                            CUSTOMER_RIGHT uc = new CUSTOMER_RIGHT();
                            uc.CUSTOMER_GID = s.CUSTOMER_GID;
                            uc.CUSTOMER_ID = s.CUSTOMER_ID;
                            uc.IS_AUTHORIZATION = "Y";
                            uc.IS_DEFAULT = s.IS_DEFAULT;
                            lst.Add(uc);
                        }
                        loginUser.SetListCustomerRight(lst);
                        loginUser.SetListCustomerRightString(lst.Select(s => s.CUSTOMER_ID).ToList());
                    }
                }
            }
            return loginUser;
        }

        public static DTO_LOGIN_USER_INFO GetCheckVendorRight(DTO_LOGIN_USER_INFO loginUser)
        {
            var authGroup = loginUser.USER_AUTHORITY_ALL != null ? loginUser.USER_AUTHORITY_ALL.Split(",").ToList() : new List<string>();
            if (authGroup.Contains("30"))
            {
                if (loginUser.GetListVendorRight() == null)
                {
                    var res = SCMRoleManageClinet.GetInstance().GetUserVendorRight(loginUser);
                    // An empty vendor result is cached as well, so it is not refetched.
                    if (res != null)
                    {
                        loginUser.SetListVendorRightString(res.Select(s => s.VENDOR_ID).ToList());
                        loginUser.SetListVendorRight(res);
                    }
                }
            }
            return loginUser;
        }

        public static DTO_LOGIN_USER_INFO GetCheckCarrierRight(DTO_LOGIN_USER_INFO loginUser)
        {
            var authGroup = loginUser.USER_AUTHORITY_ALL != null ? loginUser.USER_AUTHORITY_ALL.Split(",").ToList() : new List<string>();
            if (authGroup.Contains("40"))
            {
                // Caching here is tested on the string list, while the other checks test their
                // object lists.
                if (loginUser.GetListServiceProviderRightString() == null)
                {
                    var res = UserInfoServiceProxy.GetInstance().GetUserServiceproviderByUserInfoID(loginUser.UserInfoId.ToString());
                    if (res != null)
                    {
                        List<SERVICE_PROVIDER_RIGHT> lst = new List<SERVICE_PROVIDER_RIGHT>();
                        foreach (var s in res)
                        {
                            SERVICE_PROVIDER_RIGHT spr = new SERVICE_PROVIDER_RIGHT();
                            // Source SP_GID/SP_ID map onto the SERVICE_PROVIDER_* fields, with
                            // authorization forced to "Y".
                            spr.SERVICE_PROVIDER_GID = s.SP_GID;
                            spr.SERVICE_PROVIDER_ID = s.SP_ID;
                            spr.IS_AUTHORIZATION = "Y";
                            spr.IS_DEFAULT = s.IS_DEFAULT;
                            lst.Add(spr);
                        }

                        loginUser.SetListServiceProviderRight(lst);
                        loginUser.SetListServiceProviderRightString(lst.Select(n => n.SERVICE_PROVIDER_ID).ToList());
                    }
                }
            }
            return loginUser;
        }

        /// <summary>
        /// 将扩展权限查询结果缓存到ms_session中
        /// </summary>
        public static void GetExtRight(DTO_LOGIN_USER_INFO loginUser)
        {
            // Every check mutates the same loginUser object and ignores the return value, so the
            // order only decides the sequence of remote calls.
            GetCheckWmsWareHousesRight(loginUser);
            GetCheckOwnerRight(loginUser);
            GetCheckCustomerRight(loginUser);
            GetCheckVendorRight(loginUser);
            GetCheckCarrierRight(loginUser);
        }

        /// <summary>
        /// 区域权限开关
        /// </summary>
        public static bool IsAreaAuthSwitchOn(IWmsWorkContext unity)
        {
            var isOn = false;
            // SYS-10052 may hold either a plain flag or a JSON object with RF and PC members.
            var sysValue = CacheSysSetting.GetSettingValue(unity, "SYS-10052");
            var deviceType = SessionEx.NewInstanceEachCall.GetSession<string>("OPERATION_DEVICE_TYPE");

            if (!string.IsNullOrEmpty(sysValue))
            {
                // The plain-flag form only turns the switch on for RF devices, where the setting
                // equals exactly "Y".
                if (deviceType == "RF" && sysValue == "Y")
                {
                    isOn = true;
                }
            }

            // 以json数据进行存储
            dynamic config = null;
            try
            {
                // A non-JSON value such as "Y" fails here. The catch then logs it and returns the
                // plain-flag result, so "Y" on RF yields true.
                config = JsonConvert.DeserializeObject<object>(sysValue);
            }
            catch (Exception e)
            {
                LogEx.LogInfo(C.R($"[SYS-10052],[{sysValue}]反序列化异常[{JsonConvert.JsonSerializer(e, false)}]"));
                return isOn;
            }

            if (config != null)
            {
                // Any device type other than RF or PC, including a missing one, keeps the value
                // computed earlier.
                switch (deviceType)
                {
                    case "RF":
                        // With a setting such as {"RF":true,"PC":false}, an RF session gets true
                        // and a PC session gets false.
                        isOn = Convert.ToBoolean(config.RF);
                        break;
                    case "PC":
                        isOn = Convert.ToBoolean(config.PC);
                        break;
                }
            }
            return isOn;
        }
    }
}
