/*
 * Assigns stock serial numbers to serial-tracked move detail lines and writes one move-serial row
 * for each assigned serial. SaveInvMoveSerialDetal keeps only lines with IS_SERIAL "Y" and loads
 * inv_serial rows matching their LPN, location and case values. It then groups the lines by case,
 * location and LPN and hands out serials per SKU, up to each line's MOVE_QTY. Commit is called
 * once per group. AddSerialDetails only adds mapped entities to the data context, and
 * GetCurrentProcessDetails returns the shared _currentAdddetails list.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.View;
using Quantum.Framework;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
/*保存明细序列号表信息*/
namespace SCM.WMS7.Service.Inv {
    public partial class InvMoveService : IInvMoveService {
        public List<inv_move_pick_detail> Picks { get; private set; }
        public void SaveInvMoveSerialDetal(List<InvMoveDetailEditDTO> InvMoveDetail, Quantum.Framework.IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork)
        {
            CrudRepository<inv_serial> invSerialRepository = unity.Resolve<CrudRepository<inv_serial>>();
            CrudRepository<inv_move_serial_detail> invserialRepository = unity.Resolve<CrudRepository<inv_move_serial_detail>>();
            CrudRepository<inv_move_detail> invmoveRepository = unity.Resolve<CrudRepository<inv_move_detail>>();
            // The parameter is rebound to a new filtered list, so the caller's list keeps all its
            // lines, but later SERIAL_QTY writes still reach the caller's DTO objects. The "Y"
            // match is case-sensitive.
            InvMoveDetail = InvMoveDetail.Where(n => "Y".Equals(n.IS_SERIAL)).ToList();
            if (InvMoveDetail.Count == 0)
            {
                return;
            }
            // Lines whose value is empty after CommonMethod.GetRealString add nothing to these
            // sets. Distinct stops a repeated value from being added twice to the query filter.
            IEnumerable<string> LPNIds = InvMoveDetail.Where(n => !string.IsNullOrEmpty(CommonMethod.GetRealString(n.LPN_ID))).Select(n => n.LPN_ID).Distinct();
            IEnumerable<string> CaseIds = InvMoveDetail.Where(n => !string.IsNullOrEmpty(CommonMethod.GetRealString(n.CASE_ID))).Select(n => n.CASE_ID).Distinct();
            IEnumerable<string> LOCIds = InvMoveDetail.Where(n => !string.IsNullOrEmpty(CommonMethod.GetRealString(n.LOC))).Select(n => n.LOC).Distinct();
            DefaultLambdaExpression<inv_serial> expressioner = new DefaultLambdaExpression<inv_serial>();
            
            // Each Contains condition is added only when its set has values. The three sets are
            // filtered independently, so rows can load for LPN, location and case combinations no
            // line has; exact matching happens per group below.
            if (LPNIds.Count() > 0)
            {
                expressioner.Contains("LPN_ID", LPNIds.ToArray());
            }
            if (LOCIds.Count() > 0)
            {
                expressioner.Contains("LOC", LOCIds.ToArray());
            }
            if (CaseIds.Count() > 0)
            {
                expressioner.Contains("CASE_ID", CaseIds.ToArray());
            }
            List<inv_serial> serialinvs = _unitofWork.DataContext.inv_serial.Where(expressioner.GetExpression()).ToList();
            List<InvSerialEditDTO> serialinvDTO = new List<InvSerialEditDTO>();
            WmsAutoMapper.Mapper.Map<List<inv_serial>, List<InvSerialEditDTO>>(serialinvs, serialinvDTO);
            serialinvDTO.ForEach((n) =>
            {
                // "N" marks a serial as still free. The group filter only selects serials with
                // this mark, and assigned serials are cleared to "".
                n.SERIAL_UDF10 = "N";
            });
            foreach (var itemGroup in InvMoveDetail.GroupBy(n => new { n.CASE_ID, n.LOC, n.LPN_ID }).ToDictionary(n => n.Key, n => n.ToList()))
            {
                // The filter compares the stock row's LOC, LPN_ID and CASE_ID with the static
                // string.Equals, so a null in any of those fields on a stock row does not throw.
                List<InvSerialEditDTO> sertiarDTOLPN = serialinvDTO.Where(n => n.SERIAL_UDF10 == "N" && string.Equals(n.LOC, itemGroup.Key.LOC)
                        && string.Equals(n.LPN_ID, itemGroup.Key.LPN_ID)
                        && string.Equals(n.CASE_ID, itemGroup.Key.CASE_ID)).ToList();
                if (StringHelper.IsEmpty(sertiarDTOLPN))
                {
                    throw new BusinessException(C.R("InvInfoService_000414"));
                }
                // Example: two lines in a group with MOVE_QTY 3 and 2 give 5, and with only 4
                // matching free serials the check below throws.
                decimal? currentQty = itemGroup.Value.Sum(n => n.MOVE_QTY);

                if (currentQty > sertiarDTOLPN.Count)
                {
                    throw new BusinessException(C.R("InvInfoService_000412"));
                }
                List<inv_move_serial_detail> serialDetail = new List<inv_move_serial_detail>();
                foreach (var skuitem in itemGroup.Value.GroupBy(g => g.SKU_ID))
                {
                    List<InvSerialEditDTO> sertiarDTOSKU = sertiarDTOLPN.Where(n => n.SKU_ID == skuitem.Key).ToList();
                    foreach (var item in skuitem)
                    {
                        // The cast drops any fraction, so 2.7 becomes 2. A null MOVE_QTY throws on
                        // .Value.
                        int itemqty = (int)(item.MOVE_QTY.Value);
                        // The break leaves only the current SKU's line loop. Because currentQty
                        // drops by each line's quantity, it reaches 0 only when the whole group is
                        // covered.
                        if (currentQty == 0)
                        {
                            break;
                        }
                        // This check covers a single line against its SKU's remaining serials,
                        // while the earlier check compared the group total against all SKUs.
                        if (itemqty > sertiarDTOSKU.Count)
                        {
                            throw new BusinessException(string.Format(C.R("InvInfoService_000413"), itemGroup.Key.LPN_ID, itemGroup.Key.LOC, itemGroup.Key.CASE_ID, item.SKU_ID));
                        }
                        // Serials are taken from the front of the SKU list. Example: with five
                        // serials and lines of 2 and 3, the first line gets serials one and two,
                        // and the second gets three to five.
                        List<InvSerialEditDTO> empLPN = sertiarDTOSKU.Take(itemqty).ToList();
                        foreach (var Current in empLPN)
                        {
                            var tempValue = new inv_move_serial_detail()
                            {
                                GUID = CommonMethod.GenerateGUID(),
                                LINE_ID = item.LINE_ID,
                                CASE_ID = item.CASE_ID,
                                LPN_ID = item.LPN_ID,
                                TO_LPN_ID = item.TO_LPN_ID,
                                TO_CASE_ID = item.TO_CASE_ID,
                                TO_LOC = item.TO_LOC,
                                LOC = item.LOC,
                                SKU_ID = item.SKU_ID,
                                OWNER_ID = item.OWNER_ID,
                                SKU_NAME = item.SKU_NAME,
                                MOVE_ID = item.MOVE_ID,
                                SERIAL_NO = Current.SERIAL_NO,
                                LOT = item.LOT,
                            };
                            this.AutoFillModelData(tempValue);
                            serialDetail.Add(tempValue);
                            Current.SERIAL_UDF10 = "";
                        }
                        item.SERIAL_QTY = itemqty;
                        currentQty = currentQty - itemqty;
                        // Removing the taken serials keeps the next line of the same SKU from
                        // receiving them again.
                        sertiarDTOSKU.RemoveAll(empLPN);
                    }
                }

                // Throws when nothing was assigned or when one serial number would be written
                // twice in this group.
                if (StringHelper.IsEmpty(serialDetail) || serialDetail.Select(x => x.SERIAL_NO).Distinct().Count() != serialDetail.Count)
                {
                    throw new BusinessException(C.R("MOVE_DETAIL_AND_INV_SERAIL_NOT_MATCH"));
                }

                invserialRepository.BatchInsert(serialDetail.ToArray());
                // Commit runs after each group's batch insert, before the next group is checked.
                _unitofWork.Commit(true);
            }
        }
        private void AddSerialDetails(List<InvMoveSerialDetailEditDTO> datas)
        {
            // The GUID is replaced with a fresh value for every mapped entity, whatever the DTO
            // held.
            List<inv_move_serial_detail> entity = AutoMapperTool.Map<List<InvMoveSerialDetailEditDTO>, List<inv_move_serial_detail>>(datas);
            entity.ForEach(f =>
            {
                f.GUID = Guid.NewGuid().ToString("N");
                CommonMethod.AutoFillModelData(f, _unity, true, true, null);
            });

            // AddRange only adds the entities to the context; nothing is saved until the unit of
            // work is committed elsewhere.
            _unitofWork.DataContext.inv_move_serial_detail.AddRange(entity);
        }

        public List<inv_move_detail> GetCurrentProcessDetails()
        {
            return this._currentAdddetails;
        }
    }
}
