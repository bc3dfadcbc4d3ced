/*
 * Looks up seals for load orders, either from the TMS client or from the local repository,
 * depending on _isUseingTmsSeal. SetIsUseingTmsSeal has to run first: it creates _tmsClient and
 * sets the flag when the warehouse name appears in a comma-separated system setting. Every TMS
 * search caches its results in _tmsSeals. ConvertSealT2W reads that cache and maps it into local
 * seal objects, and UpdateTmsSeal sends the same cached objects back to TMS.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.Configration.IService.Proxy;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class LoadOrderService
    {
        /// <summary>
        /// 调用获取封条方法
        /// </summary>
        /// <param name="replaceStr">需要排除的封条</param>
        /// <param name="count">获取封条数量</param>
        /// <param name="repSealIds">重打封条ID</param>
        private List<seal> GetSealList(List<string> replaceStr, string sealType, int count, string repSealIds = null)
        {
            // The TMS branch ignores repSealIds. It asks for count seals with status "0" in the
            // warehouse's domain, sorted by SEAL_NUMBER and excluding the numbers in replaceStr.
            if (_isUseingTmsSeal)
            {

                var query = new SearchParameters();
                query.PageInfo.PageSize = count;
                query.PageInfo.SortField = "SEAL_NUMBER";
                query.QueryModel.Items.Add(new ConditionItem("SEAL_STATUES", QueryMethod.Equal, "0"));
                // replaceStr must not be null, because ToArray is called on it.
                query.QueryModel.Items.Add(new ConditionItem("SEAL_NUMBER", QueryMethod.NotIn, replaceStr.ToArray()));
                query.QueryModel.Items.Add(new ConditionItem("DOMAIN", QueryMethod.Equal, whModel.WH_NAME));
                // The result is stored in _tmsSeals, so a later UpdateTmsSeal sends back these
                // same objects.
                _tmsSeals = _tmsClient.JalvaviaSealSearch(query)?.ListValue;
                // If fewer seals come back than requested, for example 3 when count is 5, the
                // method throws.
                if (_tmsSeals==null||(_tmsSeals?.Count < count))
                {
                    throw new BusinessException("封条数量不足");
                }
                // SEAL_TYPE is written onto the TMS objects before conversion and is then mapped
                // by ConvertSealTypeT2W. So sealType needs to be "0" or "1", or the local
                // SEAL_TYPE comes out empty.
                _tmsSeals.ForEach(n =>
                {
                    n.SEAL_TYPE = sealType;
                });
                return ConvertSealT2W();
            }
            else
            {
                List<seal> seals = null;
                // Replacement IDs are comma-separated and matched only against seals with status
                // 10. The result is not capped at count, but it must still contain at least count
                // seals.
                if (!string.IsNullOrEmpty(repSealIds))
                {
                    List<string> repSealIdList = repSealIds.Split(",").ToList();
                    seals = _repo.GetByQuery<seal>(s => s.STATUS == 10 && repSealIdList.Contains(s.SEAL_ID), true).ToList();
                }
                else
                {
                    var whereLambda = new DefaultLambdaExpression<seal>(d => d.STATUS == 10 && !replaceStr.Contains(d.SEAL_ID));
                    // Take(count) limits the list to count seals, and the null-conditional
                    // operator guards a null query result.
                    seals = _repo.GetByQuery(whereLambda.GetExpression(), true)?.Take(count).ToList();
                }
                if (seals == null || (seals?.Count < count))
                {
                    throw new BusinessException("封条数量不足");
                }
                return seals;
            }
        }

        private List<seal> ConvertSealT2W()
        {
            var sealLsit = new List<seal>();
            if (_tmsSeals == null || _tmsSeals.Count == 0)
            {
                return sealLsit;
            }
            seal seal = null;
            foreach (var item in _tmsSeals)
            {
                seal = new seal();
                // Extend runs first, and the explicit assignments below then set the fields whose
                // names differ between the two models.
                seal.Extend(item);
                // ISVIRTUALSEAL "0" becomes "Y"; any other value, including null, becomes "N".
                seal.VIRTUAL_SEALS = item.ISVIRTUALSEAL == "0" ? "Y" : "N";
                seal.SEAL_TYPE = ConvertSealTypeT2W(item.SEAL_TYPE);
                seal.STATUS = ConvertStatusT2W(item.SEAL_STATUES);
                seal.SEAL_ID = item.SEAL_NUMBER;
                seal.SEAL_PEOPLE = item.SEAL_PERSON;
                seal.FAILURE_REASON = item.REMARK;
                seal.CAR_CONTAINER_NUMBER = item.TRC_NUMBER;
                seal.LD_CONTAINER = item.CABINETCAR;
                sealLsit.Add(seal);
            }
            return sealLsit;
        }

        /// <summary>
        /// "-1" maps to 30 and "1" maps to 20. Any other value, including "0" or null, falls
        /// through to 10.
        /// </summary>
        private int ConvertStatusT2W(string sealStatus)
        {
            var statusModel = 10;
            switch (sealStatus)
            {
                case "-1": statusModel = 30; break;
                case "1": statusModel = 20; break;
            };
            return statusModel;
        }

        /// <summary>
        /// Any value other than "0" or "1" yields an empty string.
        /// </summary>
        private string ConvertSealTypeT2W(string type)
        {
            var sealType = string.Empty;
            switch (type)
            {
                case "0": sealType = "20"; break;//车封
                case "1": sealType = "10"; break; //柜封
            }
            return sealType;
        }

        /// <summary>
        /// This reverses ConvertStatusT2W: "30" maps to "-1", "20" maps to "1", and anything else
        /// maps to "0".
        /// </summary>
        private string ConvertStatusW2T(string sealStatus)
        {
            var statusModel = "0";
            switch (sealStatus)
            {
                case "30": statusModel = "-1";  break;
                case "20": statusModel = "1";  break;
            };
            return statusModel;
        }

        private void UpdateTmsSeal()
        {
            // This does nothing when the local repository is in use. Otherwise it sends the whole
            // list from the most recent TMS search.
            if (_isUseingTmsSeal)
            {
                _tmsClient.UpdateJalvaviaSeal(_tmsSeals);
            }
        }

        /// <summary>
        /// 设置方法：数据库-》域名
        /// </summary>
        private void SetIsUseingTmsSeal()
        {
            // The client is created whether or not TMS seals end up being used.
            _tmsClient = new TMSApisServiceClient();
            //配置的仓库用的是TMS接口的封条,从tms取封条，结果返回给wms
            var query = new SearchParameters();
            query.PageInfo.PageSize = 1;
            query.QueryModel.Items.Add(new ConditionItem("SETTING_ID", QueryMethod.Equal, "SMDomainName"));
            // Only the first SMDomainName setting is read.
            var whNameBin = BaseInfoServiceProxy.GetInstance()
                 .GetSysSettingList(query, User.TTID).FirstOrDefault()?.SETTING_VALUE;
            if (!string.IsNullOrEmpty(whNameBin))
            {
                // If the warehouse name is missing, the warehouse config is reloaded by WH_GID.
                if (string.IsNullOrEmpty(whModel?.WH_NAME))
                {
                    whModel = CommonMethod.GetWHConfigByWHGID(whModel?.WH_GID);
                }
                // Entries are split on commas without trimming, so a value of "A, B" does not
                // match "B". If the setting is empty, the flag is left unchanged.
                _isUseingTmsSeal = whNameBin.Split(',').Contains(whModel?.WH_NAME);
            }

        }

        /// <summary>
        /// 获取封条dto
        /// </summary>
        private List<seal> GetSealList(List<string> sealIds)
        {
            if (_isUseingTmsSeal)
            {
                // Unlike the other GetSealList, there is no count check here. IDs that TMS does
                // not return simply make the list shorter.
                SetTmsSeal(sealIds);
                return ConvertSealT2W();
            }
            else
            {
                DefaultLambdaExpression<seal> wmsWhere = new DefaultLambdaExpression<seal>(d => sealIds.Contains(d.SEAL_ID));
                // The local lookup matches on ID only, whatever the status.
                return _repo.GetByQuery<seal>(wmsWhere.GetExpression(), true);
            }
        }

        private void SetTmsSeal(List<string> sealIds)
        {
            var query = new SearchParameters();
            // The page size equals the number of IDs, so all of them fit in one page.
            query.PageInfo.PageSize = sealIds.Count;//传验证的场景必有条数
            query.QueryModel.Items.Add(new ConditionItem("SEAL_NUMBER", QueryMethod.In, sealIds.ToArray()));
            query.QueryModel.Items.Add(new ConditionItem("DOMAIN", QueryMethod.Equal, whModel.WH_NAME));
            _tmsSeals = _tmsClient.JalvaviaSealSearch(query)?.ListValue;
        }
    }
}
