/*
 * Loads or creates an lpn record for one pallet id and updates its pallet position and dimensions.
 * Init reads the pallet through ILpnRepository. UpdateLpnPosition copies a position set by
 * SetlpnPosition. UpdateLpnSize takes dimensions either from an ErpLabelDTO set by SetErpLabel or
 * from a vinventory row. CalculateVolume then derives a volume from the stored length, width and
 * height.
 */
using SCM.WMS7.Service.CustomsDeclaration.AlreLia.ShuttlePutaway;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.CustomsDeclaration.TELTETEC;
using SCM.WMS7.DTO.General;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Linq;
using SCM.WMS7.Service.Common.Repository;

namespace SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Inventory
{
    public class LpnProcessor
    {
        private ILpnRepository _repo;
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        private string _lpnId;
        private lpn _lpn;
        private LpnPosition _lpnPosition;
        private ErpLabelDTO _erpLabel;
        public LpnProcessor(ILpnRepository repo, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            _repo = repo;
            _unitOfWorkWrap = unitOfWorkWrap;
        }

        public void Init(string lpnId)
        {
            _lpnId = lpnId;
            // This may leave _lpn null when no pallet exists. UpdateLpnPosition then throws, and
            // the label-based UpdateLpnSize looks again or creates one.
            _lpn = _repo.GetByID(lpnId);
        }

        public void SetlpnPosition(LpnPosition lpnPosition)
        {
            _lpnPosition = lpnPosition;
        }

        public void UpdateLpnPosition()
        {
            CheckExist();
            // SetlpnPosition must have been called first, and only its POSITION value is taken.
            _lpn.PALLET_POSITION = _lpnPosition.POSITION;
        }

        public void SetErpLabel(ErpLabelDTO erpLabel)
        {
            _erpLabel = erpLabel;
        }

        public void UpdateLpnSize()
        {
            if (_lpn == null)
            {
                _lpn = _unitOfWorkWrap.Get<lpn>(x => x.LPN_ID == _lpnId);
            }
            if (_lpn == null)
            {
                Create();
            }
            // SetErpLabel must have run before this, since SetSize reads the stored label.
            SetSize();
        }

        private void SetSize()
        {
            var booksLength = 1200;
            // A LOT_ATTR17 above zero selects 散证, where length and width both take LOT_ATTR11 and
            // height comes from LOT_ATTR08 through ConvertHeight. Otherwise length and width come
            // from LOT_ATTR09 and LOT_ATTR10, height is fixed at 1200 and the type is 整证.
            if (_erpLabel.LOT_ATTR17.ToDecimal() > 0)
            {
                _lpn.WIDTH = _lpn.LENGTH = _erpLabel.LOT_ATTR11.ConvertString2Decimal();
                _lpn.HEIGHT = ConvertHeight(_erpLabel.LOT_ATTR08);
                _lpn.LPN_TYPE_SC = LpnType.散证.OrdinalCode();
                return;
            }
            _lpn.LENGTH = _erpLabel.LOT_ATTR09.ConvertString2Decimal();
            _lpn.WIDTH = _erpLabel.LOT_ATTR10.ConvertString2Decimal();
            _lpn.HEIGHT = booksLength;
            _lpn.LPN_TYPE_SC = LpnType.整证.OrdinalCode();
        }

        private decimal ConvertHeight(string lotAttr08)
        {
            try
            {
                // A value containing X splits into two parts that go to GetDecMultiply, so "12X3"
                // passes 12 and 3. A plain value is converted directly.
                if (lotAttr08.Contains("X"))
                {
                    var spliteHeight = lotAttr08.Split(new string[] { "X" }, StringSplitOptions.RemoveEmptyEntries).ToArray();
                    return CommonMethod.GetDecMultiply(spliteHeight[0].ConvertString2Decimal(), spliteHeight[1].ConvertString2Decimal());
                }
                return lotAttr08.ConvertString2Decimal();
            }
            catch (Exception)
            {
                // Any failure yields zero. For example, "12X" splits into one part, so reading the
                // second part throws.
                return 0;
            }
        }

        public void UpdateLpnSize(vinventory inv)
        {
            var booksLength = 1200;
            // 抛异常,不存在库存
            if (inv == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]未查询到可用库存"), C.R("LPN_ID"), _lpnId));
            }
            if (inv.LOT_ATTR17.ToDecimal() > 0)
            {
                _lpn.WIDTH = _lpn.LENGTH = inv.LOT_ATTR11.ConvertString2Decimal();
                // Unlike the label path, LOT_ATTR08 is converted directly here, with no X
                // handling.
                _lpn.HEIGHT = inv.LOT_ATTR08.ConvertString2Decimal();
                _lpn.LPN_TYPE_SC = LpnType.散证.OrdinalCode();
                return;
            }
            _lpn.LENGTH = inv.LOT_ATTR09.ConvertString2Decimal();
            _lpn.WIDTH = inv.LOT_ATTR10.ConvertString2Decimal();
            _lpn.HEIGHT = booksLength;
            _lpn.LPN_TYPE_SC = LpnType.整证.OrdinalCode();
        }

        private void Create()
        {
            // A new pallet starts with INV_QTY 1, STATUS "OK" and IS_ACTIVE "Y", and it is
            // inserted through the repository rather than the unit-of-work wrapper.
            _lpn = new lpn()
            {
                LPN_ID = _lpnId,
                INV_QTY = 1,
                STATUS = "OK",
                IS_ACTIVE = "Y"
            };
            _repo.Insert(_lpn);
        }

        public decimal CalculateVolume(decimal width = 0m)
        {
            // A positive width overrides the stored one, while zero or a negative value keeps
            // _lpn.WIDTH.
            var volumeWidth = width > 0 ? width : _lpn.WIDTH;
            return CommonMethod.GetDecMultiply(_lpn.LENGTH, volumeWidth, _lpn.HEIGHT);
        }

        private void CheckExist()
        {
            if (_lpn == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]数据不存在或已删除"), C.R("LPN_ID"), _lpnId));
            }
        }
    }
}
