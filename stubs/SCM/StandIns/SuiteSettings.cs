// Settings holder for the stand-ins of the other systems of the suite (sign-in, tenants, role management,
// configuration, order system, messages). The host fills it from its IConfiguration at start-up
// (SuiteSettings.Load(configuration)); the stand-ins answer from the users, tenants, roles and warehouses
// listed here, and every URL they call comes from "Suite:Urls" (default: this machine, 127.0.0.1).
//
// "Suite": {
//   "Tenants":    [ { "TTID": "T1", "Name": "...", "OmsToken": "...", "FormatSetting": { "Quantity": "2" } } ],
//   "Users":      [ { "UserID": "admin", "UserName": "...", "UserInfoId": "1", "TTID": "T1", "Warehouses": [ "T1.W1" ] } ],
//   "Roles":      [ { "RoleID": "R1", "RoleName": "...", "TTID": "T1" } ],
//   "Warehouses": [ { "WH_GID": "T1.W1", "WH_ID": "W1", "WH_NAME": "...", "TTID": "T1", "WH_DATABASE": "scmwms", ... } ],
//   "WarehouseLocations": [ { "FACTORY_ID": "F1", "WAREHOUSE_ID": "L1", "WH_ID": "W1", "WH_GID": "T1.W1", ... } ],
//   "BillingParties": [ { "BILLING_PARTY": "BP1", "IS_ACTIVE": "Y", "TAX_NUMBER": "...", "INVOICE_INTERFACE_URL": "..." } ],
//   "BillingPrintSites": [ { "BILLING_PARTY": "BP1", "PRINT_SITE_NO": "PS1", "AUTHORIZED_USERS": "admin" } ],
//   "Owners":     [ { "OwnerID": "OW1", "OwnerGID": "T1.PUBLIC.OW1", "OwnerName": "..." } ],
//   "Docks":      [ { "DockId": "D1", "DockName": "..." } ],
//   "ManufactureTypes": [ { "TYPE": "Outbound", "STANDARD_PROCESSES": "PACK", "LINK": null, "PROCESSES": { "PACK": "..." } } ],
//   "Urls":       { "Oms": "http://127.0.0.1:5080", "Configration": "http://127.0.0.1:5080" },
//   "CodeNames":  { "TI": "..." },
//   "PublicCodes": { "LENGTH_UNIT": { "CM": "..." }, "VOLUME_UNIT": { ... }, "WEIGHT_UNIT": { ... } },
//   "Codes":      { "SysCode": { "ExecuteOpStep": { "10": "..." } }, "AttrCode": { ... }, "PrivateSysCode": { ... } },
//   "FieldSettings": { "T1": { "OWNER": { "OWNER_NAME": "N", "OWNER_UDF1": "Y" } } }
// }
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using SCM.RoleManage.DTO;

namespace SCM.StandIns
{
    public static class SuiteSettings
    {
        public const string SectionName = "Suite";
        public const string DefaultBaseUrl = "http://127.0.0.1:5080";

        public static List<SuiteTenant> Tenants { get; set; } = new List<SuiteTenant>();
        public static List<SuiteUser> Users { get; set; } = new List<SuiteUser>();
        public static List<SuiteRole> Roles { get; set; } = new List<SuiteRole>();
        public static List<WHConfigQueryDTO> Warehouses { get; set; } = new List<WHConfigQueryDTO>();
        /// <summary>The configuration service's storage locations: a factory and location, and the WMS warehouse that keeps them.</summary>
        public static List<SCM.Configration.DTO.Query.WareHouseQueryDTO> WarehouseLocations { get; set; } = new List<SCM.Configration.DTO.Query.WareHouseQueryDTO>();
        /// <summary>The configuration service's billing parties (the invoices' issuers) and their print sites.</summary>
        public static List<SuiteBillingData> BillingParties { get; set; } = new List<SuiteBillingData>();
        public static List<SuiteBillingPrintSite> BillingPrintSites { get; set; } = new List<SuiteBillingPrintSite>();
        /// <summary>The configuration service's owners (cargo owners of the tenant).</summary>
        public static List<SuiteOwner> Owners { get; set; } = new List<SuiteOwner>();
        /// <summary>The appointment system's docks.</summary>
        public static List<AmsDock> Docks { get; set; } = new List<AmsDock>();
        /// <summary>The configuration service's manufacture-required types with their processes.</summary>
        public static List<SuiteManufactureType> ManufactureTypes { get; set; } = new List<SuiteManufactureType>();
        public static Dictionary<string, string> Urls { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Display names of the suite's codes (SCM.CONSTS.GetCnName).</summary>
        public static Dictionary<string, string> CodeNames { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The TMS public system codes: code type, then code, then display name.</summary>
        public static Dictionary<string, Dictionary<string, string>> PublicCodes { get; set; } = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The configuration service's code tables: kind (SysCode, AttrCode, PrivateSysCode), then code type, then code, then text.</summary>
        public static Dictionary<string, Dictionary<string, Dictionary<string, string>>> Codes { get; set; } = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The configuration service's warehouse field settings: tenant, then table, then field, then its IS_FORBID_COVER
        /// (a sync covers a listed field unless it is "Y"; a field not listed keeps its stored value).
        /// </summary>
        public static Dictionary<string, Dictionary<string, Dictionary<string, string>>> FieldSettings { get; set; } = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Reads the "Suite" section; a list that is absent stays empty.</summary>
        public static void Load(IConfiguration configuration)
        {
            if (configuration == null)
                throw new ArgumentNullException(nameof(configuration));
            var section = configuration.GetSection(SectionName);
            Tenants = section.GetSection("Tenants").Get<List<SuiteTenant>>() ?? new List<SuiteTenant>();
            Users = section.GetSection("Users").Get<List<SuiteUser>>() ?? new List<SuiteUser>();
            Roles = section.GetSection("Roles").Get<List<SuiteRole>>() ?? new List<SuiteRole>();
            Warehouses = section.GetSection("Warehouses").Get<List<WHConfigQueryDTO>>() ?? new List<WHConfigQueryDTO>();
            WarehouseLocations = section.GetSection("WarehouseLocations").Get<List<SCM.Configration.DTO.Query.WareHouseQueryDTO>>() ?? new List<SCM.Configration.DTO.Query.WareHouseQueryDTO>();
            BillingParties = section.GetSection("BillingParties").Get<List<SuiteBillingData>>() ?? new List<SuiteBillingData>();
            BillingPrintSites = section.GetSection("BillingPrintSites").Get<List<SuiteBillingPrintSite>>() ?? new List<SuiteBillingPrintSite>();
            Owners = section.GetSection("Owners").Get<List<SuiteOwner>>() ?? new List<SuiteOwner>();
            Docks = section.GetSection("Docks").Get<List<AmsDock>>() ?? new List<AmsDock>();
            ManufactureTypes = section.GetSection("ManufactureTypes").Get<List<SuiteManufactureType>>() ?? new List<SuiteManufactureType>();
            Urls = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var url in section.GetSection("Urls").GetChildren())
                Urls[url.Key] = url.Value;
            CodeNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in section.GetSection("CodeNames").GetChildren())
                CodeNames[name.Key] = name.Value;
            PublicCodes = ReadTables(section.GetSection("PublicCodes"));
            Codes = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);
            foreach (var kind in section.GetSection("Codes").GetChildren())
                Codes[kind.Key] = ReadTables(kind);
            FieldSettings = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);
            foreach (var tenant in section.GetSection("FieldSettings").GetChildren())
                FieldSettings[tenant.Key] = ReadTables(tenant);
        }

        /// <summary>The codes of one type in one kind of code table; empty when none are listed.</summary>
        public static Dictionary<string, string> CodesOf(string kind, string type)
        {
            if (kind != null && type != null && Codes.TryGetValue(kind, out var tables) && tables.TryGetValue(type, out var codes))
                return new Dictionary<string, string>(codes, StringComparer.OrdinalIgnoreCase);
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        private static Dictionary<string, Dictionary<string, string>> ReadTables(IConfigurationSection section)
        {
            var tables = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var type in section.GetChildren())
            {
                var codes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var code in type.GetChildren())
                    codes[code.Key] = code.Value;
                tables[type.Key] = codes;
            }
            return tables;
        }

        /// <summary>The base URL of the named system; one that is not set points at this machine.</summary>
        public static string GetUrl(string name)
        {
            if (name != null && Urls.TryGetValue(name, out var url) && !string.IsNullOrWhiteSpace(url))
                return url.TrimEnd('/');
            return DefaultBaseUrl;
        }

        public static SuiteUser FindUser(string userId)
        {
            return Users.FirstOrDefault(u => string.Equals(u.UserID, userId, StringComparison.OrdinalIgnoreCase));
        }

        public static SuiteUser FindUserByInfoId(string userInfoId)
        {
            return Users.FirstOrDefault(u => u.UserInfoId == userInfoId);
        }

        public static SuiteTenant FindTenant(string ttid)
        {
            return Tenants.FirstOrDefault(t => string.Equals(t.TTID, ttid, StringComparison.OrdinalIgnoreCase));
        }

        public static WHConfigQueryDTO FindWarehouse(string whGid)
        {
            return Warehouses.FirstOrDefault(w => string.Equals(w.WH_GID, whGid, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The warehouses a user may work in, in the order the user's entry lists them.</summary>
        public static List<WHConfigQueryDTO> WarehousesOf(SuiteUser user)
        {
            if (user == null)
                return new List<WHConfigQueryDTO>();
            return user.Warehouses.Select(FindWarehouse).Where(w => w != null).ToList();
        }
    }
}
