using Dapper;
using MySqlConnector;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.LocStrategy
{
    /// <summary>
    /// Has no members yet; strategies are set up through the setters on LocStrategyValidation.
    /// </summary>
    public class LocStrategyValidationBuilder
    {
        public LocStrategyValidationBuilder()
        {
            
        }

    }
}
