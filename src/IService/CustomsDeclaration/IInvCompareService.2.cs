/*
 * Declares searches over invcompare headers and their invcomparedetail rows, plus one apply
 * action.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    public interface IInvCompareService
    {
        List<invcompare> Search(SearchParameters search);

        List<invcomparedetail> SearchDetail(SearchParameters searchParameters);


        /// <summary>
        /// Takes a count ID and a user ID as strings and returns nothing.
        /// </summary>
        void ApplyInvComPare(string invCountID, string userID);
    }
}
