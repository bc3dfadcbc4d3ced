/*
 * Reserves a block of serial numbers for one record and stores the new last number back on it. The
 * work runs in a child container for the current warehouse. An existing row is updated with a
 * check against its old value, so a concurrent change is reported instead of overwritten. When no
 * row has the id, the number is read from and written to the unsaved object.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Quantum.Framework;

namespace SCM.WMS7.Service.NextNumGen
{
    public class SerialNumberProcess
    {
        private IWmsWorkContext unity;

        public SerialNumberProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// 生成流水号
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="d">数据对象(没有持久化数据对象)</param>
        /// <param name="primaryProp">主键属性(T的属性)</param>
        /// <param name="id">主键属性的值</param>
        /// <param name="count">生成流水号的数量</param>
        /// <param name="serialNumberProp">存储流水号的属性</param>
        /// <param name="maxNumber">流水号的最大取值</param>
        /// <param name="isAllowRepeat">流水号超过maxNumber时，是否允许重复</param>
        /// <returns></returns>
        public decimal[] NextNumbers<T>(T d, PropertyInfo primaryProp, string id, int count, PropertyInfo serialNumberProp, int maxNumber, bool isAllowRepeat = false) where T : class, new()
        {
            decimal[] nums = new decimal[count];
            using (var child = UnityTool.GetCreateChildContainer(CommonMethod.GetWh(unity)))
            {
                var repo = child.Resolve<CrudRepositoryBase>();
                var unit = child.Resolve<UnitOfWork<scmwmsContext>>();
                var data = repo.GetByID<T>(id);
                // No stored row means the record is new, so the number is read from and written
                // back to d.
                bool isInsert = data == null;
                int num = 0;
                var val = serialNumberProp.GetValue(isInsert == true ? d : data);
                if (val != null)
                {
                    // A value that is not an integer leaves num at 0, so numbering starts at 1.
                    int.TryParse(Convert.ToString(val), out num);
                }
                if (!isAllowRepeat)
                {
                    // With num 98, count 5 and maxNumber 100, 103 exceeds 100 and the call throws.
                    if (count + num > maxNumber)
                    {
                        throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R(typeof(T).Name) + "生成了重复的流水号");
                    }
                }
                int i = 0;
                // Numbers stop at maxNumber. With num 98, count 5 and maxNumber 100, this fills 99
                // and 100 and leaves i at 2.
                for (; i < nums.Length && num < maxNumber; i++)
                {
                    nums[i] = ++num;
                }
                //允许流水号重复时
                if (isAllowRepeat && i < nums.Length)
                {
                    // The rest restart from 1, so the example gives 99, 100, 1, 2, 3, and 3 is
                    // stored as the new last number.
                    num = 0;
                    for (; i < nums.Length; i++)
                    {
                        nums[i] = ++num;
                    }
                }
                if (!isInsert)
                {
                    string condition = null;
                    // Placeholder {0} is the new number and {1} the id; {2}, added only for a
                    // non-null old value, is the old number.
                    var parameters = new List<object> { num.ToString(), id };
                    if (val == null)
                    {
                        condition = serialNumberProp.Name + " IS NULL";
                    }
                    else
                    {
                        condition = serialNumberProp.Name + " = {2}";
                        parameters.Add(Convert.ToString(val));
                    }
                    // The table is named after T. The SQL reads UPDATE T SET prop={0} WHERE
                    // key={1} AND prop = {2}, or prop IS NULL when there was no old value. It
                    // changes a row only if the stored number is still the one read above.
                    int r = unit.DataContext.Database.ExecuteSqlRaw(string.Format("UPDATE {0} SET {1}={{0}} WHERE {2}={{1}} AND {3}", typeof(T).Name, serialNumberProp.Name, primaryProp.Name, condition), parameters.ToArray());
                    //更变影响的行数为0表示，流水号并未更新,并发问题流水号可能冲突
                    if (r != 1)
                    {
                        // Zero matched rows means another writer changed the number after it was
                        // read.
                        throw new BusinessException("流水号已被更新,请重试");
                    }
                }
                else
                {
                    // Only the in-memory object is set here; saving it is left to the caller.
                    serialNumberProp.SetValue(d, num.ToString());
                }
            }
            return nums;
        }

    }
}
