/*
 * Builds inventory transaction (inv_trans) rows for assembly orders and either stages or inserts
 * them. GenerateAssemblyInvTrans and GenerateAssemblyCancelPickInvTrans each return an MV pair: a
 * MoveSub row followed by a MoveAdd row copied from it. One moves picked components from the pick
 * location to the pick's TO_ location, and the other moves them back on cancel.
 * GenerateAssemblyTrans and GenerateAssemblyAddInvTrans each return a single AO row, built from a
 * pick detail or from an assembly detail. Every row gets its own TRANS_ID from NextNumGenService's
 * "INV_TRANS" sequence and its EXTERNAL_ORDER_ID from the assembly order found by ASSEMBLY_ID.
 * SaveAssemblyInvTrans and SaveCancelAssemblyInvTrans stage rows in the unit of work's context,
 * while SaveAssemblyTrans and InsertAssemblyAddInvTrans insert each row through the repository and
 * call Notify.
 */
using Quantum.Framework;
using Quantum.Framework.Web;
using Quantum.FrameWorkCore.EFEx;
using SCM.WebWork.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Proc;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common
{
   public partial class InvTransRecord
    {
        #region 组装单配件 组件库存事务(MV)

        /// <summary>
        /// Returns a two-row list in fixed order: MoveSub at the pick's LOC/LPN_ID/CASE_ID, then
        /// MoveAdd at the pick's TO_LOC/TO_LPN_ID/TO_CASE_ID. Both rows share lot, key lot and
        /// order references. A pickqty of 0 means "use the whole PICKED_QTY".
        /// </summary>
        public List<inv_trans> GenerateAssemblyInvTrans(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, assembly_pick_detail assemblyPickModel, decimal pickqty = 0, assembly_order order = null)
        {
            var lotattributeRepository = unity.Resolve<CrudRepository<lot_attribute>>();
            var assemblyorderrepository = unity.Resolve<CrudRepository<assembly_order>>();
            var nextNumGenService = unity.Resolve<NextNumGenService>();
            var invCommon = unity.Resolve<InvCommonMethod>();
            var invtransList = new List<inv_trans>();
            SP_INVENTORY_EXECUTE prm = new SP_INVENTORY_EXECUTE();

            // Mapping order matters: the pick detail is mapped first, lot attributes then
            // overwrite any overlapping fields, and the explicit assignments below override both.
            var assemblyinvtransMVModel = WmsAutoMapper.Mapper.Map<assembly_pick_detail, inv_trans>(assemblyPickModel);
            var lotattributemodel = lotattributeRepository.GetByID(assemblyPickModel.LOT);
            if (lotattributemodel != null)
            {
                WmsAutoMapper.Mapper.Map(lotattributemodel, assemblyinvtransMVModel);
            }
            var assemblyorderModel = assemblyorderrepository.GetByID(assemblyPickModel.ASSEMBLY_ID);
            if (assemblyorderModel == null)
            {
                assemblyorderModel = order;
            }

            // The number is drawn before any other field is set. The MoveAdd copy draws its own
            // number, so the two rows never share a TRANS_ID.
            assemblyinvtransMVModel.TRANS_ID = nextNumGenService.GenNextNumStr("INV_TRANS");
            assemblyinvtransMVModel.TRANS_TYPE = TransType.MV;//组件库存
            assemblyinvtransMVModel.SOURCE_TRANS_TYPE = "MoveSub";
            assemblyinvtransMVModel.TRANS_DATE = DateTime.Now;
            // On the MoveSub row, FROM and TO are the same source location, lot, LPN and case, so
            // this row only records stock leaving the pick source. The destination appears only on
            // the MoveAdd copy.
            assemblyinvtransMVModel.FROM_LOT = assemblyPickModel.LOT;
            assemblyinvtransMVModel.FROM_LOC = assemblyPickModel.LOC;
            assemblyinvtransMVModel.FROM_LPN_ID = assemblyPickModel.LPN_ID;
            assemblyinvtransMVModel.FROM_CASE_ID = assemblyPickModel.CASE_ID;
            assemblyinvtransMVModel.FROM_KEY_LOT = assemblyPickModel.KEY_LOT;
            assemblyinvtransMVModel.TO_LOT = assemblyPickModel.LOT;
            assemblyinvtransMVModel.TO_KEY_LOT = assemblyPickModel.KEY_LOT;
            assemblyinvtransMVModel.TO_LOC = assemblyPickModel.LOC;
            assemblyinvtransMVModel.TO_LPN_ID = assemblyPickModel.LPN_ID;
            assemblyinvtransMVModel.TO_CASE_ID = assemblyPickModel.CASE_ID;

            assemblyinvtransMVModel.FROM_TABLE = "ASSEMBLY_PICK_DETAIL";
            assemblyinvtransMVModel.DOC_ID = assemblyPickModel.ASSEMBLY_ID; //组装单号
            assemblyinvtransMVModel.ORDER_ID = assemblyPickModel.ASSEMBLY_ID; //组装单号
            assemblyinvtransMVModel.ORDER_LINE_ID = assemblyPickModel.LINE_ID; //分配明细ID
            assemblyinvtransMVModel.STATUS = "OK";
            assemblyinvtransMVModel.TRANS_QTY = CommonMethod.GetDecReduce(0, pickqty == 0 ? assemblyPickModel.PICKED_QTY : pickqty);
            // Here LOT_PACK_ID holds the assembly pick id, whereas the cancel and AO rows set it
            // to "STD".
            assemblyinvtransMVModel.LOT_PACK_ID = assemblyPickModel.ASSEMBLY_PICK_ID;
            assemblyinvtransMVModel.CREATED_DATE = DateTime.Now;
            assemblyinvtransMVModel.UPDATED_DATE = DateTime.Now;
            assemblyinvtransMVModel.EXTERNAL_ORDER_ID = assemblyorderModel.EXTERNAL_ASSEMBLY_ID;

            // AutoFillModelData runs after every explicit field is set. ConvertNULL then blanks
            // null fields, per its comment, before the row joins the list.
            CommonMethod.AutoFillModelData(assemblyinvtransMVModel, unity, true, true);
            CommonMethod.ConvertNULL(assemblyinvtransMVModel);//把空字段t_user.columnName=string.empty;
            invtransList.Add(assemblyinvtransMVModel);

            // MapData copies the finished MoveSub row into a new inv_trans. MoveAdd therefore
            // inherits type MV, lots, FROM fields, doc references, status and external order id,
            // and only the fields assigned below differ. A fresh TRANS_ID is required because the
            // copy carries the first one.
            var assemblyinttransMovemodel = CommonMethod.MapData(assemblyinvtransMVModel, new inv_trans());
            assemblyinttransMovemodel.SOURCE_TRANS_TYPE = "MoveAdd";
            assemblyinttransMovemodel.TRANS_ID = nextNumGenService.GenNextNumStr("INV_TRANS");//转移后交易号
            // Only the TO_ location, LPN and case change. TO_LOT and TO_KEY_LOT keep the copied
            // values, so the moved stock stays in the same lot.
            assemblyinttransMovemodel.TO_LOC = assemblyPickModel.TO_LOC;//转移后库位
            assemblyinttransMovemodel.TO_LPN_ID = assemblyPickModel.TO_LPN_ID;
            assemblyinttransMovemodel.TO_CASE_ID = assemblyPickModel.TO_CASE_ID;

            assemblyinttransMovemodel.TRANS_QTY = pickqty == 0 ? assemblyPickModel.PICKED_QTY : pickqty;

            assemblyinttransMovemodel.CREATED_DATE = DateTime.Now;
            assemblyinttransMovemodel.UPDATED_DATE = DateTime.Now;

            // The copy is filled and null-converted again because its dates and TO_ fields were
            // reassigned after the first pass.
            CommonMethod.AutoFillModelData(assemblyinttransMovemodel, unity, true, true);

            CommonMethod.ConvertNULL(assemblyinttransMovemodel);//把空字段t_user.columnName=string.empty;
            invtransList.Add(assemblyinttransMovemodel);
            return invtransList;
        }

        /// <summary>
        /// Stages the pick pair by adding it to the context's inv_trans set instead of inserting
        /// through a repository. No Notify call is made, and no order argument is passed, so the
        /// assembly order must be found by ASSEMBLY_ID.
        /// </summary>
        public void SaveAssemblyInvTrans(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, assembly_pick_detail assemblyPickModel, decimal pickqty = 0)
        {
            var invtransList = GenerateAssemblyInvTrans(unity, _unitofWork, assemblyPickModel, pickqty);
            _unitofWork.DataContext.inv_trans.AddRange(invtransList);
        }

        /// <summary>
        /// Stages the cancel pair the same way SaveAssemblyInvTrans stages the pick pair, also
        /// without Notify.
        /// </summary>
        public void SaveCancelAssemblyInvTrans(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, assembly_pick_detail shippingPickModel, decimal pickqty = 0)
        {
            var invtransList = GenerateAssemblyCancelPickInvTrans(unity, shippingPickModel, pickqty);
            _unitofWork.DataContext.inv_trans.AddRange(invtransList);
        }

        public List<inv_trans> GenerateAssemblyCancelPickInvTrans(IWmsWorkContext unity, assembly_pick_detail shippingPickModel, decimal pickqty)
        {
            var lotattributeRepository = unity.Resolve<CrudRepository<lot_attribute>>();
            var assemblyorderrepository = unity.Resolve<CrudRepository<assembly_order>>();
            var nextNumGenService = unity.Resolve<NextNumGenService>();
            var invCommon = unity.Resolve<OutboundCommonMethod>();
            var invtransList = new List<inv_trans>();

            var assemblyinvtransMVModel = WmsAutoMapper.Mapper.Map<assembly_pick_detail, inv_trans>(shippingPickModel);
            var lotattributemodel = lotattributeRepository.GetByID(shippingPickModel.LOT);
            if (lotattributemodel != null)
            {
                WmsAutoMapper.Mapper.Map(lotattributemodel, assemblyinvtransMVModel);
            }
            var assemblyorderMdel = assemblyorderrepository.GetByID(shippingPickModel.ASSEMBLY_ID);
            assemblyinvtransMVModel.TRANS_ID = nextNumGenService.GenNextNumStr("INV_TRANS");
            assemblyinvtransMVModel.TRANS_TYPE = TransType.MV;
            assemblyinvtransMVModel.SOURCE_TRANS_TYPE = "MoveSub";
            assemblyinvtransMVModel.TRANS_DATE = DateTime.Now;
            assemblyinvtransMVModel.FROM_LOT = shippingPickModel.LOT;
            // FROM and TO both point at the pick's TO_ side, because that is where the picked
            // stock sits when the pick is cancelled.
            assemblyinvtransMVModel.FROM_LOC = shippingPickModel.TO_LOC;
            assemblyinvtransMVModel.FROM_LPN_ID = shippingPickModel.TO_LPN_ID;
            assemblyinvtransMVModel.FROM_CASE_ID = shippingPickModel.TO_CASE_ID;
            assemblyinvtransMVModel.FROM_KEY_LOT = shippingPickModel.KEY_LOT;
            assemblyinvtransMVModel.TO_LOT = shippingPickModel.LOT;
            assemblyinvtransMVModel.TO_KEY_LOT = shippingPickModel.KEY_LOT;
            assemblyinvtransMVModel.TO_LPN_ID = shippingPickModel.TO_LPN_ID;
            assemblyinvtransMVModel.TO_CASE_ID = shippingPickModel.TO_CASE_ID;
            assemblyinvtransMVModel.TO_LOC = shippingPickModel.TO_LOC;

            assemblyinvtransMVModel.FROM_TABLE = "ASSEMBLY_PICK_DETAIL";
            assemblyinvtransMVModel.DOC_ID = shippingPickModel.ASSEMBLY_ID; //组装单号
            assemblyinvtransMVModel.ORDER_ID = shippingPickModel.ASSEMBLY_ID; //组装单号
            assemblyinvtransMVModel.ORDER_LINE_ID = shippingPickModel.LINE_ID; //分配明细ID
            assemblyinvtransMVModel.STATUS = "OK";
            assemblyinvtransMVModel.TRANS_QTY = CommonMethod.GetDecReduce(0, pickqty == 0 ? shippingPickModel.PICKED_QTY : pickqty);
            // The cancel row uses "STD" for LOT_PACK_ID rather than the assembly pick id that the
            // pick row uses.
            assemblyinvtransMVModel.LOT_PACK_ID = "STD";
            assemblyinvtransMVModel.CREATED_DATE = DateTime.Now;
            assemblyinvtransMVModel.UPDATED_DATE = DateTime.Now;
            assemblyinvtransMVModel.EXTERNAL_ORDER_ID = assemblyorderMdel.EXTERNAL_ASSEMBLY_ID;

            CommonMethod.AutoFillModelData(assemblyinvtransMVModel, unity, true, true);

            CommonMethod.ConvertNULL(assemblyinvtransMVModel);//把空字段t_user.columnName=string.empty;
            invtransList.Add(assemblyinvtransMVModel);

            // The copy keeps lots, references and FROM fields from the MoveSub row. Only the TO_
            // fields switch back to the pick's original source location, reversing the move
            // recorded at pick time.
            var assemblyinvtransMovemodel = CommonMethod.MapData(assemblyinvtransMVModel, new inv_trans());

            assemblyinvtransMovemodel.TRANS_TYPE = TransType.MV;
            assemblyinvtransMovemodel.SOURCE_TRANS_TYPE = "MoveAdd";
            assemblyinvtransMovemodel.TRANS_ID = nextNumGenService.GenNextNumStr("INV_TRANS");
            assemblyinvtransMovemodel.TO_LPN_ID = shippingPickModel.LPN_ID;
            assemblyinvtransMovemodel.TO_CASE_ID = shippingPickModel.CASE_ID; ;
            assemblyinvtransMovemodel.TO_LOC = shippingPickModel.LOC;


            // Same quantity rule as the MoveSub row: pickqty 0 falls back to PICKED_QTY, but this
            // value is not passed through GetDecReduce.
            assemblyinvtransMovemodel.TRANS_QTY = pickqty == 0 ? shippingPickModel.PICKED_QTY : pickqty;
            assemblyinvtransMovemodel.CREATED_DATE = DateTime.Now;
            assemblyinvtransMovemodel.UPDATED_DATE = DateTime.Now;

            CommonMethod.AutoFillModelData(assemblyinvtransMovemodel, unity, true, true);

            invtransList.Add(assemblyinvtransMovemodel);
            return invtransList;
        }
        #endregion




        /// <summary>
        /// Returns one AO row built from a pick detail. SourceTransTypeStr decides both the
        /// transaction date and whether the quantity goes through GetDecReduce. The lot attributes
        /// come from the caller rather than a lookup, and all location fields use the pick's TO_
        /// side, with FROM equal to TO.
        /// </summary>
        public List<inv_trans> GenerateAssemblyTrans(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, assembly_pick_detail shippingPickModel, lot_attribute lotattributeModel, string SourceTransTypeStr, decimal shippingqty = 0, assembly_order order = null)
        {
            var assemblyorderrepository = unity.Resolve<CrudRepository<assembly_order>>();
            var nextNumGenService = unity.Resolve<NextNumGenService>();
            var invtransList = new List<inv_trans>();
            var assemblyorderModel = assemblyorderrepository.GetByID(shippingPickModel.ASSEMBLY_ID);
            if (assemblyorderModel == null)
            {
                assemblyorderModel = order;
            }

            var assemblyinvtransMODModel = WmsAutoMapper.Mapper.Map<assembly_pick_detail, inv_trans>(shippingPickModel);

            WmsAutoMapper.Mapper.Map(lotattributeModel, assemblyinvtransMODModel);
            assemblyinvtransMODModel.TRANS_ID = nextNumGenService.GenNextNumStr("INV_TRANS");
            assemblyinvtransMODModel.WH_ID = shippingPickModel.WH_ID;

            assemblyinvtransMODModel.TRANS_TYPE = TransType.AO;
            assemblyinvtransMODModel.SOURCE_TRANS_TYPE = SourceTransTypeStr;
            // An "AssemblySub" row takes the pick detail's UPDATED_DATE when it has one and the
            // current time otherwise. Every other source type always uses the current time.
            if (SourceTransTypeStr == "AssemblySub")
            {
                assemblyinvtransMODModel.TRANS_DATE = shippingPickModel.UPDATED_DATE ?? DateTime.Now;
            }
            else
            {
                assemblyinvtransMODModel.TRANS_DATE = DateTime.Now;
            }
            assemblyinvtransMODModel.FROM_LOT = shippingPickModel.LOT;
            assemblyinvtransMODModel.FROM_LOC = shippingPickModel.TO_LOC;
            assemblyinvtransMODModel.FROM_LPN_ID = shippingPickModel.TO_LPN_ID;
            assemblyinvtransMODModel.FROM_CASE_ID = shippingPickModel.TO_CASE_ID;
            assemblyinvtransMODModel.FROM_KEY_LOT = shippingPickModel.KEY_LOT;
            assemblyinvtransMODModel.TO_LOT = shippingPickModel.LOT;
            assemblyinvtransMODModel.TO_KEY_LOT = shippingPickModel.KEY_LOT;
            assemblyinvtransMODModel.TO_LPN_ID = shippingPickModel.TO_LPN_ID;
            assemblyinvtransMODModel.TO_CASE_ID = shippingPickModel.TO_CASE_ID;
            assemblyinvtransMODModel.TO_LOC = shippingPickModel.TO_LOC;

            assemblyinvtransMODModel.FROM_TABLE = "ASSEMBLY_PICK_DETAIL";
            // Here DOC_ID is the assembly pick id, unlike the MV rows where DOC_ID is the assembly
            // id. ORDER_ID still holds the assembly id.
            assemblyinvtransMODModel.DOC_ID = shippingPickModel.ASSEMBLY_PICK_ID; //组装拣货单号
            assemblyinvtransMODModel.ORDER_ID = shippingPickModel.ASSEMBLY_ID; //组装单号
            assemblyinvtransMODModel.ORDER_LINE_ID = shippingPickModel.LINE_ID; //分配明细ID
            assemblyinvtransMODModel.STATUS = "OK";
            // Example: shippingqty 0 and PICKED_QTY 4 give shippingqty2 = 4. "AssemblyAdd" stores
            // 4 directly, and any other type, including "AssemblySub", stores GetDecReduce(0, 4).
            var shippingqty2 = shippingqty == 0 ? shippingPickModel.PICKED_QTY : shippingqty;
            assemblyinvtransMODModel.TRANS_QTY = SourceTransTypeStr != "AssemblyAdd" ? CommonMethod.GetDecReduce(0, shippingqty2) : shippingqty2;
            assemblyinvtransMODModel.LOT_PACK_ID = "STD";
            assemblyinvtransMODModel.CREATED_DATE = DateTime.Now;
            assemblyinvtransMODModel.UPDATED_DATE = DateTime.Now;
            assemblyinvtransMODModel.EXTERNAL_ORDER_ID = assemblyorderModel.EXTERNAL_ASSEMBLY_ID;

            CommonMethod.AutoFillModelData(assemblyinvtransMODModel, unity, true, true);
            CommonMethod.ConvertNULL(assemblyinvtransMODModel);
            invtransList.Add(assemblyinvtransMODModel);
            return invtransList;
        }

        /// <summary>
        /// Inserts each generated row through the inv_trans repository and calls Notify right after
        /// each insert. No order argument is forwarded, so GenerateAssemblyTrans must find the
        /// order by ASSEMBLY_ID.
        /// </summary>
        public void SaveAssemblyTrans(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, assembly_pick_detail shippingPickModel, lot_attribute lotattributeModel, string SourceTransTypeStr, decimal shippingqty = 0)
        {
            var invtransRepositiory = unity.Resolve<CrudRepository<inv_trans>>();
            var invtransList = GenerateAssemblyTrans(unity, _unitofWork, shippingPickModel, lotattributeModel, SourceTransTypeStr, shippingqty);

            foreach (inv_trans item in invtransList)
            {
                invtransRepositiory.Insert(item);
                Notify(unity, item);
            }
        }



        /// <summary>
        /// Returns one AO row built from an assembly_detail. All fields are set directly in an
        /// initializer rather than by AutoMapper. FROM and TO are identical, the unit is fixed at
        /// EA with PACK_QTY 1, and volume, weights and unit price are zero.
        /// </summary>
        public List<inv_trans> GenerateAssemblyAddInvTrans(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, assembly_detail assemblydetail, string sourcetranstype, decimal reiecvingqty = 0,assembly_order order = null)
        {
            var packqty = 1;

            var invtransList = new List<inv_trans>();
            var nextNumGenService = unity.Resolve<NextNumGenService>();
            var invtransRepositiory = unity.Resolve<CrudRepository<inv_trans>>();
            var assemblyorderRepositiory = unity.Resolve<CrudRepository<assembly_order>>();
            // The order fallback works as in the pick-based builders, and EXTERNAL_ORDER_ID in the
            // initializer needs the result to be non-null.
            var assemblyorderModel = assemblyorderRepositiory.GetByID(assemblydetail.ASSEMBLY_ID);
            if (assemblyorderModel == null)
            {
                assemblyorderModel = order;
            }
            // Example: with "AssemblyAdd", reiecvingqty 0 and ASSEMBLY_QTY 5, TRANS_QTY is 5 and
            // TRANS_DATE is the detail's CREATED_DATE, or 1900-01-01 if that is null. With any
            // other type and reiecvingqty 3, TRANS_QTY is -3 and TRANS_DATE is the current time.
            var invtransModel = new inv_trans
            {
                TRANS_ID = nextNumGenService.GenNextNumStr("INV_TRANS"),
                WH_ID = assemblydetail.WH_ID,
                TRANS_TYPE = TransType.AO,
                SOURCE_TRANS_TYPE = sourcetranstype,
                TRANS_DATE = sourcetranstype.Equals("AssemblyAdd") ? assemblydetail.CREATED_DATE ?? DateTime.Parse("1900-01-01") : DateTime.Now,
                OWNER_ID = assemblydetail.OWNER_ID,
                SKU_OWNER_ID = assemblydetail.SKU_OWNER_ID,
                SKU_ID = assemblydetail.SKU_ID,
                FROM_LOT = assemblydetail.LOT,
                FROM_LOC = assemblydetail.LOC,
                FROM_LPN_ID = assemblydetail.LPN_ID,
                FROM_CASE_ID = assemblydetail.CASE_ID,
                FROM_KEY_LOT = assemblydetail.KEY_LOT,
                TO_LOT = assemblydetail.LOT,
                TO_LOC = assemblydetail.LOC,
                TO_LPN_ID = assemblydetail.LPN_ID,
                TO_CASE_ID = assemblydetail.CASE_ID,
                TO_KEY_LOT = assemblydetail.KEY_LOT,
                FROM_TABLE = "RECEIPT_DETAIL_HISTORY",
                DOC_ID = assemblydetail.ASSEMBLY_ID,
                ORDER_ID = assemblydetail.ASSEMBLY_ID,
                DOC_LINE_ID = null,
                STATUS = "OK",
                TRANS_QTY = sourcetranstype.Equals("AssemblyAdd") ? 1 * (reiecvingqty == 0 ? assemblydetail.ASSEMBLY_QTY : reiecvingqty) : -1 * (reiecvingqty == 0 ? assemblydetail.ASSEMBLY_QTY : reiecvingqty),
                PACK_ID = assemblydetail.PACK_ID,
                UOM_ID = "EA",
                EA_UOM_ID = "EA",
                PACK_QTY = packqty,
                VOLUME = 0,
                GROSS_WGT = 0,
                NET_WGT = 0,
                UNIT_PRICE = 0,
                LOT_ATTR01 = assemblydetail.LOT_ATTR01,
                LOT_ATTR02 = assemblydetail.LOT_ATTR02,
                LOT_ATTR03 = assemblydetail.LOT_ATTR03,
                LOT_ATTR04 = assemblydetail.LOT_ATTR04,
                LOT_ATTR05 = assemblydetail.LOT_ATTR05,
                LOT_ATTR06 = assemblydetail.LOT_ATTR06,
                LOT_ATTR07 = assemblydetail.LOT_ATTR07,
                LOT_ATTR08 = assemblydetail.LOT_ATTR08,
                LOT_ATTR09 = assemblydetail.LOT_ATTR09,
                LOT_ATTR10 = assemblydetail.LOT_ATTR10,
                LOT_ATTR11 = assemblydetail.LOT_ATTR11,
                LOT_ATTR12 = assemblydetail.LOT_ATTR12,
                LOT_ATTR13 = assemblydetail.LOT_ATTR13,
                LOT_ATTR14 = assemblydetail.LOT_ATTR14,
                LOT_ATTR15 = assemblydetail.LOT_ATTR15,
                LOT_ATTR16 = assemblydetail.LOT_ATTR16,
                LOT_ATTR17 = assemblydetail.LOT_ATTR17,
                LOT_ATTR18 = assemblydetail.LOT_ATTR18,
                LOT_ATTR19 = assemblydetail.LOT_ATTR19,
                LOT_ATTR20 = assemblydetail.LOT_ATTR20,
                LOT_ATTR21 = assemblydetail.LOT_ATTR21,
                LOT_ATTR22 = assemblydetail.LOT_ATTR22,
                LOT_ATTR23 = assemblydetail.LOT_ATTR23,
                LOT_ATTR24 = assemblydetail.LOT_ATTR24,
                LOT_ATTR25 = assemblydetail.LOT_ATTR25,
                LOT_ATTR26 = assemblydetail.LOT_ATTR26,
                LOT_ATTR27 = assemblydetail.LOT_ATTR27,
                LOT_ATTR28 = assemblydetail.LOT_ATTR28,
                LOT_ATTR29 = assemblydetail.LOT_ATTR29,
                LOT_ATTR30 = assemblydetail.LOT_ATTR30,
                FACTORY_CODE = assemblydetail.FACTORY_CODE,
                STORAGE_LOCATION = assemblydetail.STORAGE_LOCATION,
                SKU_PROPERTY = assemblydetail.SKU_PROPERTY,
                RECEIPT_LINE_ID = assemblydetail.RECEIPT_LINE_ID,
                RECEIPT_ID = assemblydetail.RECEIPT_ID,
                RECEIPT_DATE = assemblydetail.RECEIPT_DATE,
                EXTERNAL_LOT = assemblydetail.EXTERNAL_LOT,
                PRODUCE_DATE = assemblydetail.PRODUCE_DATE,
                EXPIRE_DATE = assemblydetail.EXPIRE_DATE,
                LOT_PACK_ID = assemblydetail.PACK_ID,
                VENDOR_ID = assemblydetail.VENDOR_ID,
                EXTERNAL_ORDER_ID = assemblyorderModel.EXTERNAL_ASSEMBLY_ID,
                FIRST_RECEIPT_DATE = assemblydetail.FIRST_RECEIPT_DATE
            };

            // The audit dates are set after the initializer and before AutoFillModelData. Unlike
            // the other builders, this row is not passed through ConvertNULL.
            invtransModel.CREATED_DATE = DateTime.Now;
            invtransModel.UPDATED_DATE = DateTime.Now;
            CommonMethod.AutoFillModelData(invtransModel, unity, true, true);
            invtransList.Add(invtransModel);
            return invtransList;
        }

        /// <summary>
        /// A null unity is replaced with UnityTool's container before anything is resolved. No
        /// order argument is forwarded, so the assembly order must exist for ASSEMBLY_ID.
        /// </summary>
        public string InsertAssemblyAddInvTrans(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, assembly_detail assemblydetail, string sourcetranstype, decimal reiecvingqty = 0)
        {
            if (unity == null)
                unity = UnityTool.GetUnityContainer();
            var invtransRepositiory = unity.Resolve<CrudRepository<inv_trans>>();
            var invtransList = GenerateAssemblyAddInvTrans(unity, _unitofWork, assemblydetail, sourcetranstype, reiecvingqty);

            // Each row is inserted and then passed to Notify, in the same order as in
            // SaveAssemblyTrans.
            foreach (inv_trans item in invtransList)
            {
                invtransRepositiory.Insert(item);
                Notify(unity, item);
            }

            // GenerateAssemblyAddInvTrans always returns exactly one row, so First() returns the
            // TRANS_ID just inserted.
            return invtransList.First().TRANS_ID;
        }

    }
}
