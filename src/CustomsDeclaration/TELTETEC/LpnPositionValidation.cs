/*
 * Decides, from the system setting SYS-TELTETEC-10001, whether pallet positions are checked. When
 * they are, it rejects putaway entries whose position lacks a corner or a layer. The setting is
 * read on first use and kept for the life of the instance.
 */
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore.ControllerEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Constant;
using SCM.WMS7.DTO.CustomsDeclaration.TELTETEC;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.CustomsDeclaration.TELTETEC
{
    /// <summary>
    /// LPN 位置验证
    /// </summary>
    public class LpnPositionValidation
    {
        private readonly IWmsWorkContext _unity;

        /// <summary>
        /// Null until the setting has been read; afterwards holds its value.
        /// </summary>
        private bool? _isCheckPosition;

        public LpnPositionValidation(IWmsWorkContext unity)
        {
            _unity = unity;
        }

        /// <summary>
        /// 顽皮托：LPN位置是否检查
        /// </summary>
        public bool IsCheckLpnPosition
        {
            get
            {
                // Later reads reuse the first answer, so a changed setting is seen only by a new
                // instance.
                if (_isCheckPosition == null)
                {
                    _isCheckPosition =
                        CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-TELTETEC-10001");
                }
                return _isCheckPosition.Value;
            }
        }

        /// <summary>
        /// 检查位置信息
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="lpnPosition"></param>
        /// <param name="desc"></param>
        public void CheckPositionIsEmpty(string lpnId, LpnPosition lpnPosition, string desc)
        {
            if (!IsCheckLpnPosition)
            {
                return;
            }

            // CORNER is checked before LAYER, so only the first missing part is reported;
            // lpnPosition must be non-null when checking is on.
            if (string.IsNullOrEmpty(lpnPosition.CORNER))
            {
                throw new BusinessException(C.R("LPN_ID【" + lpnId + "】对应的" + desc + "位置角信息不能为空"));
            }

            if (string.IsNullOrEmpty(lpnPosition.LAYER))
            {
                throw new BusinessException(C.R("LPN_ID【" + lpnId + "】对应的" + desc + "位置层信息不能为空"));
            }
        }

        /// <summary>
        /// 验证LPN位置信息
        /// </summary>
        /// <param name="datas"></param>
        public void CheckLpnPutawayPosition(List<LpnPutawayDTO> datas)
        {
            if (!IsCheckLpnPosition)
            {
                return;
            }

            // The first entry that fails ends the loop with its exception; each message carries 上架
            // as its description.
            foreach (LpnPutawayDTO item in datas)
            {
                CheckPositionIsEmpty(item.LPN_ID, item.LPN_POSITION, "上架");
            }
        }
    }
}
