/*
 * Declares a per-table value source. A caller seeds it with default data and with a map from
 * TableProperty to reflected PropertyInfo, and may preload an IList. Values are then read by table
 * and field name, or all process data is gathered for a module and its parameter keys.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using Quantum.Framework.EFEx.PolicyCheck;
using Quantum.Framework.EFEx.PolicyCheck.EntityExcutor;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Applications;
using Quantum.Applications.StandardLib;
using Quantum.Extension;
using Quantum.Framework;
using Quantum.Framework.EFEx.PolicyCheck.TableMetaData;
using Quantum.Framework.EFEx.RepositoryMonitor;
using Quantum.Framework.WorkContext;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Service.Setting.ProperyAutoNumber;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    public interface ITableDataProvide
    {
        void InitDefaultData(object defaultData);

        void InitPropertyInfo(Dictionary<TableProperty,PropertyInfo> propertyInfo);
        /// <summary>
        /// The result is an untyped object, so the caller must cast it to the field's type.
        /// </summary>
        object GetData(string table, string field);

        List<object> GetAllTableProcessData(string module,object[] paramKeys);

        void PreLoadData(IList list);
    }
}
