using SCM.WMS7.Service.Common.RelatedData;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.ApplicationService;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using FENLARIA.WMS7.DTO.Edit;
using FENLARIA.WMS7.DTO.Query;
using FENLARIA.WMS7.DTOR;
using FENLARIA.WMS7.Model.Models;
using FENLARIA.WMS7.Service.Common;
using FENLARIA.WMS7.Service.Common.ApplicationService;
using FENLARIA.WMS7.Service.TransferOrders.YL;
using FENLARIA.WMS7.ServiceAssis;
using System.Collections.Generic;
using Quantum.FrameWorkCore.UserSession;
using FENLARIA.WMS7.Service.CustomsDeclaration.ZENNETEC;

namespace FENLARIA.WMS7.Service.CustomsDeclaration.DALBEDEX
{
    public partial class QualityConfirmAppService : AppServiceBase
    {
        /// <summary>
        /// The login user is read from the user context on first use and cached for the life of
        /// this instance.
        /// </summary>
        private DTO_LOGIN_USER_INFO _user;
        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_user == null)
                {
                    _user = UserContext.GetLoginUser();
                }
                return _user;
            }
        }

        private IWmsWorkContext unity;
        private UnitOfWork<scmwmsContext> unitOfWork;

        public QualityConfirmAppService(IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork, SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
        }
        protected CrudRepositoryBase repo;

        private List<vinventory> invs;//库存明细
        private tt_dalbedex_quality order;//订单抬头
        private List<tt_dalbedex_quality_detail> details;//订单明细


        private string id;

        /// <summary>
        /// Only stores the notice id; the header, stock and details are loaded when
        /// ConfirmAsPossible runs.
        /// </summary>
        public void Init(string id)
        {
            this.id = id;
        }

        /// <summary>
        /// 确认(若订单数据变更会导致订单数据不正确)
        /// </summary>
        public void ConfirmAsPossible()
        {
            // Order matters: CheckOrders and CheckInvs rely on order being loaded, and the stock
            // query relies on the header's fields.
            GetOrder();//获取订单抬头数据
            CheckOrders();//检查订单抬头数据
            GetVinv();//获取库存明细数据
            CheckInvs();//检查库存明细数据
            GetOrderDetails();//获取订单明细数据
            // Unholding changes the available and hold quantities, so the stock list is read again
            // before Confirm uses it.
            UnHold();//冻结数据解冻
            ResetVinv();//仅重置库存明细数据
            Confirm();//确认操作
        }

        protected void ResetVinv()
        {
            GetVinv();
        }

        /// <summary>
        /// 根据库存明细生成订单明细
        /// </summary>
        /// <returns></returns>
        protected List<QualityDetailEditDTO> GenerateDetails()
        {
            var result = new List<QualityDetailEditDTO>();
            // Line numbers start at 1 and follow the order of invs.
            int i = 1;
            foreach (var inv in invs)
            {
                var dto = WmsAutoMapper.Mapper.Map<vinventory, QualityDetailEditDTO>(inv);
                dto.LINE_ID = i++;
                result.Add(dto);
            }
            return result;
        }
        /// <summary>
        /// 检查订单抬头数据
        /// </summary>
        protected void CheckOrders()
        {
            // A missing notice is rejected before any stock is read.
            if (order == null)
            {
                throw new BusinessException("质检通知单不存在".R());
            }
            // Only a notice whose status code is "10" can be confirmed; any other status throws.
            if (order.ORDER_STATUS_SC != "10")
            {
                throw new BusinessException("质检通知单不是开放状态不能确认".R());
            }
        }
        /// <summary>
        /// 检查库存明细数据
        /// </summary>
        protected void CheckInvs()
        {
            // Status code "10" is reported as qualified; every other code is reported as pending
            // inspection.
            string text = order.QUALITY_STATUS_SC == "10" ? "合格" : "待检";
            if (invs.Count == 0)
            {
                throw new BusinessException(("没有查到货品属性为:" + text + "且库存可用量或冻结量大于0的库存").R());
            }
        }


    }
}
