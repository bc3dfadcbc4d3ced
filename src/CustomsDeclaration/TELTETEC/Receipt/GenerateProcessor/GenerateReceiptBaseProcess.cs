/*
 * Shared base for receipt generators built from ERP label rows. Init stores the labels and looks
 * up the configuration warehouse record for the work context's WH_ID. It rejects a missing record
 * or one without an owner, and then stamps each label with the warehouse's factory and warehouse
 * ids. Subclasses read _datas and _wareHouse after Init and use GetOrderQty for quantities.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Configration.DTO.Query;
using SCM.WMS7.DTO.CustomsDeclaration.TELTETEC;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Receipt.GenerateProcessor
{
    public class GenerateReceiptBaseProcess
    {
        protected IWmsWorkContext _unity;
        protected List<ErpLabelDTO> _datas;
        protected WareHouseQueryDTO _wareHouse;

        public GenerateReceiptBaseProcess(IWmsWorkContext unity)
        {
            _unity = unity;
        }

        public void Init(List<ErpLabelDTO> datas)
        {
            _datas = datas;
            GetWareHouse();
            CheckWareHouse();
            SetWareHouseInfo();

        }

        /// <summary>
        /// UDF3 selects which lot attribute holds the quantity. For example, UDF3 "B" with
        /// LOT_ATTR29 "12.5" gives 12.5. Any other UDF3 value, null included, throws.
        /// </summary>
        protected decimal GetOrderQty(ErpLabelDTO data)
        {
            switch (data.UDF3)
            {
                case "A": return Convert.ToDecimal(data.LOT_ATTR28);
                case "B": return Convert.ToDecimal(data.LOT_ATTR29);
                case "C": return Convert.ToDecimal(data.LOT_ATTR30);
                default: throw new BusinessException("标签中间表数据自定义3维护有误");
            }
        }

        private void SetWareHouseInfo()
        {
            foreach (var item in _datas)
            {
                // Replaces any factory code and storage location already on the labels with the
                // warehouse's values.
                item.FACTORY_CODE = _wareHouse.FACTORY_ID;
                item.STORAGE_LOCATION = _wareHouse.WAREHOUSE_ID;
            }
        }


        private void GetWareHouse()
        {
            var p = CommonMethod.BuildSearchParameters(1, new ConditionItem
            {
                Field = "WH_ID",
                Method = QueryMethod.Equal,
                Value = CommonMethod.GetWh(_unity).WH_ID
            });

            // Only the first match is used. If nothing is found the field is null, which
            // CheckWareHouse then rejects.
            _wareHouse = SCMConfigrationClinet.GetInstance().SearchWareHouseByPage(p).FirstOrDefault();
        }

        private void CheckWareHouse()
        {
            if (_wareHouse == null)
            {
                throw new BusinessException("当前仓库" + CommonMethod.GetWh(_unity).WH_ID + "未匹配到库存地点信息");
            }

            if (_wareHouse.OWNER_ID.IsNullOrEmpty())
            {
                throw new BusinessException("当前仓库" + CommonMethod.GetWh(_unity).WH_ID + "对应的库存地点未维护货主");
            }
        }


    }
}
