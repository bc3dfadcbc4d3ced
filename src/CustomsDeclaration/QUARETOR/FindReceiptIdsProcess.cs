/*
 * Holds a CrudRepositoryBase passed to its constructor and has no other members.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration.QUARETOR
{
    public class FindReceiptIdsProcess
    {
        private CrudRepositoryBase repo;

        public FindReceiptIdsProcess(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

    }
}
