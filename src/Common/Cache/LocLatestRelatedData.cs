/*
 * Finds the storage location of the most recent pick detail created in the last seven days and
 * keeps it until Init is called again.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache
{
    public class LocLatestRelatedData : ILocLatestRelatedData
    {
        protected CrudRepositoryBase repo;

        private bool isGetLastPickDetail;

        //perform the pick task at last time
        private shipping_pick_detail lastPickDetail;


        public LocLatestRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public void Init()
        {
            this.isGetLastPickDetail = false;
        }

        public string GetLatestAllocateLoc()
        {
            if (!isGetLastPickDetail)
            {
                // Set before the query, so an empty result is remembered too and returns null
                // until Init.
                isGetLastPickDetail = true;
                // The cut-off is midnight seven days back; creation-time ties go to the higher
                // PICK_ID.
                var lastDate = DateTime.Now.Date.AddDays(-7);
                this.lastPickDetail = this.repo.GetQueryableByQuery<shipping_pick_detail>(x => x.CREATED_DATE >= lastDate)
                                                         .OrderByDescending(n => n.CREATED_DATE).ThenByDescending(t => t.PICK_ID).FirstOrDefault();
            }

            return this.lastPickDetail?.LOC;
        }


    }
}
