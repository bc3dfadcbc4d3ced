/*
 * Guards the user-defined fields LPN_UDF1 and LPN_UDF2 on a receiving label (lpn) when the system
 * setting SYS-lorrovex-10016 is switched on. One method compares incoming values with the stored
 * lpn row and throws a BusinessException if a value that is already set would change. It resolves
 * each code to display text through the system code list. The other method turns blank string
 * properties on the DTO into null, then merges the LPN_UDF-prefixed fields with the stored row.
 * Both methods share the same guard and look up the row by LPN_ID.
 */
using System;
using System.Linq;
using System.Reflection;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFExContext;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.EFEx;
using Dapper;
using System.Data;
using System.Linq.Expressions;
using SCM.Configration.DTO.Query;
using SCM.WMS7.Proxy.ThirdParty;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        /// <summary>
        /// Rejects a change to an already-set UDF1 or UDF2. The method returns normally when the
        /// row is missing, when neither stored field is set, or when the set fields match.
        /// </summary>
        private void CheckLpnUdf(LpnEditDTO lpnData)
        {
            // A null DTO or a disabled setting skips every check, so nothing is validated in those
            // cases.
            if (lpnData == default(LpnEditDTO) || !CacheSysSetting.IsSettingSwitchOn(this._unity, "SYS-lorrovex-10016")) return;

            var orgLpnData = this._repo.Get<lpn>(p => p.LPN_ID == lpnData.LPN_ID, false);

            if (orgLpnData != default(lpn) && (!string.IsNullOrWhiteSpace(orgLpnData.LPN_UDF1) || !string.IsNullOrWhiteSpace(orgLpnData.LPN_UDF2)))//判断标签UDF1与UDF2是否已经做过收货操作
            {
                //废料类别与材料成分类别(标签UDF1与UDF2)
                var codeTypeArray = new string[] { "ScrapCategory", "MaterialCompositionCategories" };

                // Fetches a single page of up to 9999 rows sorted by CodeID. Codes beyond that
                // count are not looked up and fall back to their raw values.
                SearchParameters searchParameters = new SearchParameters
                {
                    PageInfo = new PageInfo
                    {
                        CurrentPage = 1,
                        PageSize = 9999,
                        SortField = "CodeID",
                    }
                };
                // StdIn matches either of the two code types, and only active ("Y") codes are
                // returned.
                searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "CodeType", Method = QueryMethod.StdIn, Value = codeTypeArray });
                searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "IS_ACTIVE", Method = QueryMethod.Equal, Value = "Y" });

                var sysCodeList = SCMConfigrationClinet.GetInstance().GetQueryPrivateSysCodeList(ref searchParameters);

                // UDF1 is checked first, so a UDF2 mismatch is reported only when UDF1 passes. The
                // comparison is an exact string match, so a null or differently cased incoming
                // value also counts as a change.
                if (!string.IsNullOrWhiteSpace(orgLpnData.LPN_UDF1)//已做过标签UDF1的收货操作,并且UDF1的值与系统不一致
                    && orgLpnData.LPN_UDF1 != lpnData.LPN_UDF1)
                {
                    var AirUDF1 = sysCodeList.FirstOrDefault(n => n.CodeType == "ScrapCategory" && n.CodeID == orgLpnData.LPN_UDF1);

                    var SeaUDF1 = sysCodeList.FirstOrDefault(n => n.CodeType == "ScrapCategory" && n.CodeID == lpnData.LPN_UDF1);
                    // Display text is chosen in order: the raw value if no code matches, then the
                    // localized resource when C.R returns something other than the key itself,
                    // then CodeNameEN for users whose languages include "en", otherwise CodeName.
                    string airUDF1Str = AirUDF1 == null ? orgLpnData.LPN_UDF1 :
                                                                    (!string.IsNullOrWhiteSpace(AirUDF1.RESOURCE_KEY) && C.R(AirUDF1.RESOURCE_KEY) != AirUDF1.RESOURCE_KEY)
                                                                        ? C.R(AirUDF1.RESOURCE_KEY) : (UserContext.GetUserLanguages()?.Contains("en") == true ? AirUDF1.CodeNameEN : AirUDF1.CodeName);
                    // For example, with stored "A" and incoming "B" and no code matching "B",
                    // seaUDF1Str is simply "B".
                    string seaUDF1Str = SeaUDF1 == null ? lpnData.LPN_UDF1 :
                                                                    (!string.IsNullOrWhiteSpace(SeaUDF1.RESOURCE_KEY) && C.R(SeaUDF1.RESOURCE_KEY) != SeaUDF1.RESOURCE_KEY)
                                                                        ? C.R(SeaUDF1.RESOURCE_KEY) : (UserContext.GetUserLanguages()?.Contains("en") == true ? SeaUDF1.CodeNameEN : SeaUDF1.CodeName);

                    // The message receives the incoming text as argument 0 and the stored text as
                    // argument 1.
                    throw new BusinessException(string.Format(C.R("CJB_RECEIVING_LPN_UDF1_CHECK_MES"), seaUDF1Str, airUDF1Str));
                }
                else if (!string.IsNullOrWhiteSpace(orgLpnData.LPN_UDF2)//已做过标签UDF2的收货操作,并且UDF2的值与系统不一致
                    && orgLpnData.LPN_UDF2 != lpnData.LPN_UDF2)
                {
                    var AirUDF2 = sysCodeList.FirstOrDefault(n => n.CodeType == "MaterialCompositionCategories" && n.CodeID == orgLpnData.LPN_UDF2);

                    var SeaUDF2 = sysCodeList.FirstOrDefault(n => n.CodeType == "MaterialCompositionCategories" && n.CodeID == lpnData.LPN_UDF2);
                    string airUDF2Str = AirUDF2 == null ? orgLpnData.LPN_UDF2 :
                                                                   (!string.IsNullOrWhiteSpace(AirUDF2.RESOURCE_KEY) && C.R(AirUDF2.RESOURCE_KEY) != AirUDF2.RESOURCE_KEY)
                                                                       ? C.R(AirUDF2.RESOURCE_KEY) : (UserContext.GetUserLanguages()?.Contains("en") == true ? AirUDF2.CodeNameEN : AirUDF2.CodeName);
                    string seaUDF2Str = SeaUDF2 == null ? lpnData.LPN_UDF2 :
                                                                   (!string.IsNullOrWhiteSpace(SeaUDF2.RESOURCE_KEY) && C.R(SeaUDF2.RESOURCE_KEY) != SeaUDF2.RESOURCE_KEY)
                                                                       ? C.R(SeaUDF2.RESOURCE_KEY) : (UserContext.GetUserLanguages()?.Contains("en") == true ? SeaUDF2.CodeNameEN : SeaUDF2.CodeName);

                    throw new BusinessException(string.Format(C.R("CJB_RECEIVING_LPN_UDF2_CHECK_MES"), seaUDF2Str, airUDF2Str));
                }
            }
        }

        /// <summary>
        /// Does nothing when the DTO is null, the setting is off, or no stored row exists for
        /// LPN_ID.
        /// </summary>
        private void SaveLpnUdf(LpnEditDTO lpnData)
        {
            if (lpnData == default(LpnEditDTO) || !CacheSysSetting.IsSettingSwitchOn(this._unity, "SYS-lorrovex-10016")) return;

            //保存标签UDF1与UDF2
            var orgLpnData = this._repo.Get<lpn>(p => p.LPN_ID == lpnData.LPN_ID, false);

            if (orgLpnData != default(lpn))
            {
                // This mutates the caller's DTO: every string property that is empty or whitespace
                // is set to null, not only the UDF fields.
                typeof(LpnEditDTO).GetProperties().ForEach(f =>
                {
                    if (f.PropertyType == typeof(string))
                    {
                        if (string.IsNullOrWhiteSpace(f.GetValue(lpnData)?.ToString()))
                        {
                            f.SetValue(lpnData, null);
                        }
                    }
                });

                // Only the names of the DTO properties beginning with LPN_UDF are passed to Extend
                // together with the stored row and the normalized DTO.
                SCM.WMS7.DTO.AutoMapper.Extend(orgLpnData, lpnData, null, false, null, typeof(LpnEditDTO).GetProperties().Where(w => w.Name.StartsWith("LPN_UDF")).Select(s => s.Name).ToArray());
            }
        }

    }
}
