/*
 * Runs a caller-supplied action over a batch one item at a time, each inside its own
 * read-committed transaction on the shared unit of work, and returns a Y or N record per item
 * instead of stopping at the first exception. GroupCount is 1 and IsMulitThread is false, so the
 * batch is not split or run in parallel.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Data;

namespace SCM.WMS7.Service.Common.MultiDataHandler
{
    public class ForeachMultiDataHandler : IMultiDataHandler
    {
        private UnitOfWork<scmwmsContext> _unitofWork;

        public ForeachMultiDataHandler(UnitOfWork<scmwmsContext> unitofWork)
        {
            _unitofWork = unitofWork;
        }

        public int GroupCount => 1;

        public bool IsMulitThread => false;

        public Action SetContent { get => throw new ArgumentNullException(); set => throw new ArgumentNullException(); }

        bool IMultiDataHandler.IsMulitThread => throw new NotImplementedException();

        Action IMultiDataHandler.SetContent { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        /// <summary>
        /// initContent sees the whole list once before any item runs. DATA_ID comes from ToString
        /// before the action runs, so a failed item is still identified in its record.
        /// </summary>
        public List<SyncResult> Handler<T>(IEnumerable<T> data, Action<T> action, Action<List<T>> initContent = null)
        {

            var syncResult = new List<SyncResult>();
            var list = data as List<T> ?? new List<T>(data);
            initContent?.Invoke(list);
            foreach (var item in list)
            {
                using var trans = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                string dataId = item.ToString();
                try
                {
                    action(item);
                    trans.Commit();
                    syncResult.Add(new SyncResult()
                    {
                        IS_OK = "Y",
                        DATA_ID = dataId,
                    });
                }
                catch (Exception ex)
                {

                    syncResult.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message,
                        DATA_ID = dataId,
                    });

                    // The exception is caught and not rethrown. The unit of work is reset and only
                    // this item's transaction is rolled back, so earlier commits stay and the loop
                    // goes on to the next item.
                    _unitofWork.Reset();
                    trans.Rollback();
                }

            }
            return syncResult;
        }



        public void SetThreadCount(int count)
        {
            throw new NotImplementedException();
        }
    }


}
