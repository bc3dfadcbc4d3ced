/*
 * Wraps the logged-in user's data rights for owners, customers, vendors and carriers. The
 * constructor loads the user through Utility.GetLoginUser and passes it to
 * CommonMethod.GetExtRight before any right is read. GetListRight turns a type name into a filter
 * field name and an array of allowed IDs, throwing when the checked right list is null. GetRight
 * returns only that array. IsAuthorityAll checks the user's all-rights flag string for the type's
 * code.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.UDF;
using SCM.Configration.DTO.Udf;
using SCM.Configration.IService.Udf;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.CommonModels;

namespace SCM.WMS7.Service.Common
{
    public class UserInfo
    {
        /// <summary>
        /// AUTHORITY_ALL值与类型转换字典
        /// </summary>
        private static readonly Dictionary<string, string> typeDic = new Dictionary<string, string>()
        {
            {SCM.RoleManage.DTO.CommonConst.OWNER,"10"},
            {SCM.RoleManage.DTO.CommonConst.CUSTOMER,"20"},
            {SCM.RoleManage.DTO.CommonConst.VENDOR,"30"},
            {SCM.RoleManage.DTO.CommonConst.CARRIER,"40"}
        };

        private readonly DTO_LOGIN_USER_INFO loginUser;
        public UserInfo()
        {
            //Note: PRO-16828方法优化，通过缓存取值
            loginUser = Utility.GetLoginUser();
            // This runs once per instance, so rights read later come from the user state set up
            // here.
            CommonMethod.GetExtRight(loginUser);

        }

        /// <summary>
        /// 还回当前用户的权限
        /// </summary>
        /// <param name="type">Owner/Customer/Vendor</param>
        /// <returns>当前用户的指定类型权限</returns>
        public KeyValuePair<string, object> GetListRight(string type)
        {
            if (!string.IsNullOrEmpty(type))
            {
                // The argument is upper-cased before it is matched against the constants.
                switch (type.ToUpper())
                {
                    case SCM.RoleManage.DTO.CommonConst.OWNER:
                        {
                            var right = CommonMethod.GetCheckOwnerRight(loginUser).GetListOwnerRight();
                            if (right == null)
                            {
                                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("Common_000090"), loginUser.UserID));
                            };
                            // The null check only decides whether to throw. The IDs returned are
                            // read from loginUser's own owner list.
                            return new KeyValuePair<string, object>("OWNER_ID", loginUser.GetListOwnerRight().Select(n => n.OWNER_ID).ToArray());
                        }
                    case SCM.RoleManage.DTO.CommonConst.CUSTOMER:
                        {
                            var right = CommonMethod.GetCheckCustomerRight(loginUser).GetListCustomerRight();
                            if (right == null)
                            {
                                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("Common_000091"), loginUser.UserID));
                            };
                            return new KeyValuePair<string, object>("CUSTOMER_ID", loginUser.GetListCustomerRight().Select(n => n.CUSTOMER_ID).ToArray());
                        }
                    case SCM.RoleManage.DTO.CommonConst.VENDOR:
                        {
                            var right = CommonMethod.GetCheckVendorRight(loginUser).GetListVendorRight();
                            if (right == null)
                            {
                                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("Common_000092"), loginUser.UserID));
                            };
                            return new KeyValuePair<string, object>("VENDOR_ID", loginUser.GetListVendorRight().Select(n => n.VENDOR_ID).ToArray());
                        }
                    case SCM.RoleManage.DTO.CommonConst.CARRIER:
                        {
                            // For carriers, the checked value itself is what gets returned.
                            var right = CommonMethod.GetCheckCarrierRight(loginUser).GetListServiceProviderRightString();
                            if (right == null)
                            {
                                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException($"用户:{loginUser.UserID}无承运商权限!");
                            };
                            return new KeyValuePair<string, object>("CARRIER_ID", right.ToArray());
                        }

                }
            }
            // A null, empty or unmatched type gives the default pair, with both Key and Value
            // null.
            return default(KeyValuePair<string, object>);
        }

        /// <summary>
        /// 判断是否拥有全部权限
        /// </summary>
        /// <param name="type">类型 Owner/Customer/Vendor</param>
        /// <returns>true/false</returns>
        public bool IsAuthorityAll(string type)
        {
            // typeDic lookup is case-sensitive, unlike GetListRight. The flag is searched as a
            // substring: for example, "10,30" with OWNER finds "10" and returns true.
            return !string.IsNullOrEmpty(loginUser.USER_AUTHORITY_ALL) && typeDic.ContainsKey(type) && loginUser.USER_AUTHORITY_ALL.Contains(typeDic[type]);
        }

        /// <summary>
        /// 还回当前用户的权限
        /// </summary>
        /// <param name="type">类型</param>
        /// <returns></returns>
        public string[] GetRight(string type)
        {
            // When Value is not a string array, including the default pair for an unmatched type,
            // an empty array is returned instead of null.
            return GetListRight(type).Value as string[] ?? new string[] { };
        }
    }
}
