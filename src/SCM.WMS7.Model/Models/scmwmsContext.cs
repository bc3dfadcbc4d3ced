/*
 * Gives the service layer one EF Core context over a warehouse's MySQL-compatible database. It
 * holds a DbSet for each table or view, the relationships and keys that the entity attributes
 * cannot express, and two raw-SQL readers. Each instance is configured once, at first use. Host
 * options win outright; otherwise OnConfiguring uses a connection handed in, then
 * DefaultConnectionString, then the environment variable. GetDataDt and GetDataObjectList run on
 * the same connection and on any transaction begun through Database. They open the connection only
 * when it is closed and close only what they opened.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>
    /// The warehouse database (one MySQL/MariaDB database per warehouse): a DbSet for each table and
    /// view of the service layer. Built either from options (the host's registration) or with no
    /// arguments and a <see cref="Connection"/> set before first use (the service layer's own
    /// factories open it on the warehouse's connection).
    /// </summary>
    public partial class scmwmsContext : DbContext
    {
        /// <summary>The server version the context speaks to when it is built on a bare connection.</summary>
        public static ServerVersion DefaultServerVersion { get; set; } = new MariaDbServerVersion(new Version(10, 11, 0));

        /// <summary>
        /// The warehouse database a context made with no arguments and no <see cref="Connection"/> opens
        /// (the host sets it from its settings; otherwise the environment variable ConnectionStrings__scmwms).
        /// </summary>
        public static string DefaultConnectionString { get; set; }

        /// <summary>
        /// For callers that pick the database later. One instance can serve only one database,
        /// because OnConfiguring runs once, at the first query or other use that needs EF's
        /// services.
        /// </summary>
        public scmwmsContext()
        {
        }

        /// <summary>
        /// Used when the host registers the context with options. If those options already name a
        /// provider, OnConfiguring returns at its first check. Lazy-loading proxies and
        /// DefaultServerVersion then apply only if the host's options add them, and EF opens and
        /// closes the host-configured connection itself as needed.
        /// </summary>
        public scmwmsContext(DbContextOptions<scmwmsContext> options) : base(options)
        {
        }

        /// <summary>
        /// This constructor only stores the connection; OnConfiguring hands it to the MySQL
        /// provider when the context first initialises. EF does not dispose a connection passed in
        /// this way, so whoever created it must close and dispose it, and only after this context
        /// is done.
        /// </summary>
        public scmwmsContext(DbConnection connection)
        {
            Connection = connection;
        }

        /// <summary>
        /// This is the backing store for Connection, and OnConfiguring reads it. It stays null for
        /// a context built from options or with no arguments. Assigning it after the context's
        /// first use changes what Connection returns, but not the connection EF has already
        /// configured.
        /// </summary>
        private DbConnection connection;

        /// <summary>The database connection the context runs on: the one it was given, else its database's own (as when built from options).</summary>
        public DbConnection Connection { get => connection ?? Database.GetDbConnection(); set => connection = value; }

        /// <summary>A second context on this context's connection (work on both shares one connection).</summary>
        /// <summary>Saves the tracked changes (the form src/InvInfoService.83.cs calls); returns the rows written.</summary>
        public int Save()
        {
            // This is a plain pass-through. The count is the number of state entries EF wrote, so
            // adding one header and two child rows in one call returns 3. A failing SaveChanges
            // throws and leaves the changes tracked, so a retry sends them again.
            return SaveChanges();
        }

        /// <summary>The replenishment templates, under the name src/InvInfoService.83.cs reads them by.</summary>
        public DbSet<replenishment_template> Replenishment_template => replenishment_template;

        /// <summary>
        /// The clone goes through the connection constructor, so it configures its own lazy-loading
        /// proxies and DefaultServerVersion on this context's DbConnection object, even when this
        /// context came from host options with other settings. It shares nothing else. Its change
        /// tracker starts empty, entities loaded here are unknown to it, and a transaction begun
        /// through this context's Database is not its CurrentTransaction. A DbConnection is not
        /// thread-safe and runs one command at a time, so the two contexts must take turns on it.
        /// </summary>
        public scmwmsContext CloneUsingSameConnection()
        {
            // On a context built from options, reading Connection asks EF for its connection,
            // which initialises that context if it has not run yet. On a bare context with no
            // connection and no connection string, this is where EF reports that no provider is
            // configured.
            return new scmwmsContext(Connection ?? Database.GetDbConnection());
        }

        /// <summary>The names of the primary-key properties of the entity type T.</summary>
        public IEnumerable<string> GetKeyNames<T>() where T : class
        {
            // FindEntityType returns null for a type that is not in the model, such as a DTO. The
            // result is then empty rather than an exception.
            var entityType = Model.FindEntityType(typeof(T));
            // A keyless type has no primary key either, so vinv_transfer_pick_detail_list, set
            // HasNoKey in OnModelCreating, gives an empty result.
            var key = entityType?.FindPrimaryKey();
            // Names come in key order: replenishment_sku_filter gives REPLENISHMENT_TEMPLATE_ID,
            // then LINE_ID, as its PrimaryKey attribute lists them. For the tables given a long ID
            // in OnModelCreating, the single name is ID, whether or not T declares such a
            // property, so reflecting on T for that name may find nothing. ToList makes the result
            // a fixed list rather than a query run again on each enumeration.
            return key == null ? Enumerable.Empty<string>() : key.Properties.Select(p => p.Name).ToList();
        }

        /// <summary>Runs a query on this context's connection (and transaction) and returns its rows.</summary>
        public DataTable GetDataDt(string sql)
        {
            // This takes the connection EF itself uses. For a context built on a connection, that
            // is the same object, so the query runs in EF's session.
            var conn = Database.GetDbConnection();
            // The flag records whether this call opened the connection. Only then is the
            // connection closed in finally, so a connection held open by EF or the caller, for
            // example for a transaction, stays open afterwards.
            bool opened = false;
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
                opened = true;
            }
            try
            {
                // The command is created from the DbConnection directly, so EF's command timeout,
                // logging and interceptors do not apply to it. It keeps the provider's default
                // timeout.
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                // A transaction begun through Database.BeginTransaction keeps the connection open,
                // and a command on that connection has to carry the transaction to run inside it.
                // Attaching it lets the query see the transaction's uncommitted rows. With no
                // current transaction, the command runs on its own.
                var tx = Database.CurrentTransaction;
                if (tx != null)
                {
                    cmd.Transaction = tx.GetDbTransaction();
                }
                using var reader = cmd.ExecuteReader();
                // DataTable.Load builds the columns from the reader's schema before it reads any
                // rows, so an empty result still returns a table with its columns and zero rows.
                var table = new DataTable();
                table.Load(reader);
                // The return happens inside try. The reader and command, declared with using in
                // this block, are disposed first, and only then does finally close the connection.
                return table;
            }
            finally
            {
                // If Open itself throws, the try block is never entered and nothing is closed. If
                // the command or the load throws, this closes the connection only when this call
                // opened it.
                if (opened)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>Runs a query and fills one T per row, matching columns to T's properties by name.</summary>
        public List<T> GetDataObjectList<T>(string sql) where T : new()
        {
            // This method fills objects instead of a DataTable. It handles the connection and
            // transaction the same way as GetDataDt: it opens only a closed connection, attaches
            // any current transaction, and closes only what it opened.
            var result = new List<T>();
            var conn = Database.GetDbConnection();
            bool opened = false;
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
                opened = true;
            }
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                var tx = Database.CurrentTransaction;
                if (tx != null)
                {
                    cmd.Transaction = tx.GetDbTransaction();
                }
                using var reader = cmd.ExecuteReader();
                // The writable public properties of T are indexed once per call by name, ignoring
                // case. Grouping first means two properties whose names differ only in case, such
                // as Qty and QTY, keep one of them instead of making ToDictionary throw on a
                // duplicate key. Read-only properties never receive a value.
                var props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanWrite)
                    .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                // Each result column is matched to a property once, before any row is read, so the
                // per-row work is an array lookup. A column with no matching property leaves a
                // null slot and is skipped, and a property with no column keeps whatever new T()
                // gave it. Two columns with the same name, as a join can return, both map to one
                // property, and on each row the later one wins unless it is NULL.
                var map = new PropertyInfo[reader.FieldCount];
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    props.TryGetValue(reader.GetName(i), out map[i]);
                }
                while (reader.Read())
                {
                    // A fresh T is made for each row, so property initialisers run again for every
                    // row, and their values survive for columns that are missing or NULL.
                    var item = new T();
                    for (int i = 0; i < map.Length; i++)
                    {
                        var prop = map[i];
                        // A NULL cell is skipped rather than assigned. A nullable property
                        // therefore stays null, and a non-nullable one keeps its default or
                        // initial value, so a NULL never overwrites a value. This matters when two
                        // same-named columns feed one property.
                        if (prop == null || reader.IsDBNull(i))
                        {
                            continue;
                        }
                        // GetValue returns the provider's own type for the column. The target
                        // unwraps Nullable<T>, so a decimal? property is treated as decimal, and
                        // SetValue accepts the boxed decimal later assigned to it.
                        var value = reader.GetValue(i);
                        var target = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                        // A value that already has the target type is assigned untouched, as is
                        // any value when the property is typed object. Only mismatches are
                        // converted.
                        if (!target.IsInstanceOfType(value))
                        {
                            // There are three conversion routes. A Guid target parses the value's
                            // text, so a text column can fill a Guid property. An enum target goes
                            // through Enum.ToObject, which accepts integral values but throws on
                            // text. Anything else uses Convert.ChangeType with the invariant
                            // culture: a DECIMAL 12.5 becomes 12 in an int property because halves
                            // round to even, and 13.5 becomes 14. A value outside the target's
                            // range, or one with no conversion, throws, and the call then returns
                            // no list.
                            value = target == typeof(Guid) ? Guid.Parse(value.ToString())
                                : target.IsEnum ? System.Enum.ToObject(target, value)
                                : Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
                        }
                        // Assignment goes through the property's setter, so any logic in that
                        // setter runs once for each non-NULL matched cell.
                        prop.SetValue(item, value);
                    }
                    // Rows are added in the order the reader returns them. Without an ORDER BY in
                    // the text, that order is whatever the server chooses. No rows gives an empty
                    // list, never null.
                    result.Add(item);
                }
            }
            finally
            {
                // This runs on success and on any failure part-way through the rows, so a throw
                // still closes a connection this call opened. The partly filled list is discarded.
                if (opened)
                {
                    conn.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// EF calls this for every instance, including one built from options, the first time that
        /// instance needs its internal services. The choice made here lasts for the life of the
        /// instance.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // IsConfigured is true when the options already name a database provider, as host
            // options do. Returning here leaves those options untouched, including whether lazy
            // loading is on.
            if (optionsBuilder.IsConfigured)
            {
                return;
            }
            // Related rows load when first read (receipt.receipt_udf, ...), as the framework's contexts did;
            // a caller switches it off through ChangeTracker.LazyLoadingEnabled.
            optionsBuilder.UseLazyLoadingProxies();
            // A connection set through the constructor or Connection takes precedence over every
            // connection string. The field is tested rather than the Connection property, because
            // that property's fallback asks Database for its connection, and EF throws when a
            // context is used while it is still being configured.
            if (connection != null)
            {
                // The MySQL provider gets the fixed DefaultServerVersion, so configuring never has
                // to ask the server for its version. The SQL EF writes follows this version, so
                // the setting must not be newer than the real server.
                optionsBuilder.UseMySql(connection, DefaultServerVersion);
                // Returning here means a given connection always wins, even when
                // DefaultConnectionString or the environment variable is also set.
                return;
            }
            // The static property is read at the moment each context configures, so changing it
            // affects only contexts first used afterwards. The environment variable is consulted
            // only when the property is null; a property set to blank text is not replaced by it.
            var connectionString = DefaultConnectionString
                ?? Environment.GetEnvironmentVariable("ConnectionStrings__scmwms");
            // With no usable string, no provider is configured and the method just returns. EF
            // then fails with its missing-provider error at the first query, or at the first call
            // that needs the connection, not here.
            if (!string.IsNullOrWhiteSpace(connectionString))
            {
                optionsBuilder.UseMySql(connectionString, DefaultServerVersion);
            }
        }

        /// <summary>
        /// The DbContext constructor fills every DbSet property that has a public setter, and each
        /// one puts its entity type into the model. Being virtual lets a test double override it. A
        /// type is in the model only through such a property, a navigation from another entity or
        /// OnModelCreating, and Set&lt;T&gt;() on any other type throws when used.
        /// </summary>
        public virtual DbSet<abc_analysis> abc_analysis { get; set; }
        public virtual DbSet<abc_analysis_detail> abc_analysis_detail { get; set; }
        public virtual DbSet<abc_rule> abc_rule { get; set; }
        public virtual DbSet<abc_rule_detail> abc_rule_detail { get; set; }
        public virtual DbSet<abnormal_work_order> abnormal_work_order { get; set; }
        public virtual DbSet<abnormal_work_order_detail> abnormal_work_order_detail { get; set; }
        public virtual DbSet<abnormal_work_order_status> abnormal_work_order_status { get; set; }
        public virtual DbSet<actionlut> actionlut { get; set; }
        public virtual DbSet<adjm_code> adjm_code { get; set; }
        public virtual DbSet<adjm_code_gen_action> adjm_code_gen_action { get; set; }
        public virtual DbSet<adjm_code_trans_detail> adjm_code_trans_detail { get; set; }
        public virtual DbSet<adjm_dtl_template> adjm_dtl_template { get; set; }
        public virtual DbSet<adjm_gen_rule> adjm_gen_rule { get; set; }
        public virtual DbSet<adjm_gen_rule_criteria_detail> adjm_gen_rule_criteria_detail { get; set; }
        public virtual DbSet<adjm_rule> adjm_rule { get; set; }
        public virtual DbSet<adjm_type> adjm_type { get; set; }
        public virtual DbSet<advise_carton_info> advise_carton_info { get; set; }
        public virtual DbSet<allocate_component> allocate_component { get; set; }
        public virtual DbSet<allocate_rule> allocate_rule { get; set; }
        public virtual DbSet<allocate_rule_detail> allocate_rule_detail { get; set; }
        public virtual DbSet<allocate_rule_order_filter> allocate_rule_order_filter { get; set; }
        public virtual DbSet<allocate_rule_sku_filter> allocate_rule_sku_filter { get; set; }
        public virtual DbSet<allocate_strategy> allocate_strategy { get; set; }
        public virtual DbSet<allocation_rule> allocation_rule { get; set; }
        public virtual DbSet<allocationrule_criteria_detail> allocationrule_criteria_detail { get; set; }
        public virtual DbSet<appointment_in> appointment_in { get; set; }
        public virtual DbSet<appointment_out> appointment_out { get; set; }
        public virtual DbSet<aq_vinv_lotattribute05> aq_vinv_lotattribute05 { get; set; }
        /// <summary>
        /// Each property here is named after its type. So for a type with neither a [Table]
        /// attribute nor a ToTable call, the table name EF assumes is that same name.
        /// </summary>
        public virtual DbSet<area> area { get; set; }
        public virtual DbSet<area_container> area_container { get; set; }
        public virtual DbSet<area_detail> area_detail { get; set; }
        public virtual DbSet<area_use_carton_setting> area_use_carton_setting { get; set; }
        public virtual DbSet<assembly_bom_detail> assembly_bom_detail { get; set; }
        public virtual DbSet<assembly_detail> assembly_detail { get; set; }
        public virtual DbSet<assembly_order> assembly_order { get; set; }
        public virtual DbSet<assembly_pick_detail> assembly_pick_detail { get; set; }
        public virtual DbSet<assembly_putaway_detail> assembly_putaway_detail { get; set; }
        public virtual DbSet<assembly_serial_detail> assembly_serial_detail { get; set; }
        public virtual DbSet<assembly_status> assembly_status { get; set; }
        /// <summary>
        /// Rule tables and their detail tables are listed side by side, but only the pairs
        /// configured in OnModelCreating, such as barcode_rule with barcode_rule_detail, are
        /// related there. For the rest, such as allocate_rule and allocate_rule_detail, rows are
        /// joined on their id columns in queries.
        /// </summary>
        public virtual DbSet<barcode_rule> barcode_rule { get; set; }
        public virtual DbSet<barcode_rule_detail> barcode_rule_detail { get; set; }
        public virtual DbSet<barcode_rule_filter> barcode_rule_filter { get; set; }
        public virtual DbSet<base_sku> base_sku { get; set; }
        public virtual DbSet<base_sku_barcode> base_sku_barcode { get; set; }
        public virtual DbSet<batch_edit_field> batch_edit_field { get; set; }
        public virtual DbSet<batch_edit_model> batch_edit_model { get; set; }
        public virtual DbSet<batch_edit_rule> batch_edit_rule { get; set; }
        public virtual DbSet<batch_edit_rule_detail> batch_edit_rule_detail { get; set; }
        public virtual DbSet<batch_edit_rule_filter> batch_edit_rule_filter { get; set; }
        public virtual DbSet<billing_contract> billing_contract { get; set; }
        public virtual DbSet<billing_contract_detail> billing_contract_detail { get; set; }
        public virtual DbSet<billing_contract_payment_mode> billing_contract_payment_mode { get; set; }
        public virtual DbSet<billing_contract_status> billing_contract_status { get; set; }
        public virtual DbSet<billing_entity> billing_entity { get; set; }
        public virtual DbSet<billing_invoice_status> billing_invoice_status { get; set; }
        public virtual DbSet<billing_operation> billing_operation { get; set; }
        public virtual DbSet<billing_pay_statement> billing_pay_statement { get; set; }
        public virtual DbSet<billing_pay_statement_detail> billing_pay_statement_detail { get; set; }
        public virtual DbSet<billing_pay_statement_status> billing_pay_statement_status { get; set; }
        public virtual DbSet<billing_payable> billing_payable { get; set; }
        public virtual DbSet<billing_payable_detail> billing_payable_detail { get; set; }
        public virtual DbSet<billing_price_method> billing_price_method { get; set; }
        public virtual DbSet<billing_rate> billing_rate { get; set; }
        public virtual DbSet<billing_rate_constraint> billing_rate_constraint { get; set; }
        public virtual DbSet<billing_rate_data> billing_rate_data { get; set; }
        public virtual DbSet<billing_rate_data_filter> billing_rate_data_filter { get; set; }
        public virtual DbSet<billing_rate_detail> billing_rate_detail { get; set; }
        public virtual DbSet<billing_rate_filter> billing_rate_filter { get; set; }
        public virtual DbSet<billing_rec_statement> billing_rec_statement { get; set; }
        public virtual DbSet<billing_rec_statement_detail> billing_rec_statement_detail { get; set; }
        public virtual DbSet<billing_rec_statement_status> billing_rec_statement_status { get; set; }
        public virtual DbSet<billing_receivable> billing_receivable { get; set; }
        public virtual DbSet<billing_receivable_detail> billing_receivable_detail { get; set; }
        public virtual DbSet<billing_rent> billing_rent { get; set; }
        public virtual DbSet<billing_rent_detail> billing_rent_detail { get; set; }
        public virtual DbSet<billing_service> billing_service { get; set; }
        public virtual DbSet<billing_statement_payment> billing_statement_payment { get; set; }
        public virtual DbSet<billing_statement_receipt> billing_statement_receipt { get; set; }
        public virtual DbSet<billing_table> billing_table { get; set; }
        public virtual DbSet<bno> bno { get; set; }
        /// <summary>
        /// bom and bom_detail are related in OnModelCreating through BOM_ID. bom_hdr and bom_dtl,
        /// listed beside them, are separate types, and OnModelCreating configures no relationship
        /// for them.
        /// </summary>
        public virtual DbSet<bom> bom { get; set; }
        public virtual DbSet<bom_detail> bom_detail { get; set; }
        public virtual DbSet<bom_dtl> bom_dtl { get; set; }
        public virtual DbSet<bom_hdr> bom_hdr { get; set; }
        public virtual DbSet<bom_validation_rule> bom_validation_rule { get; set; }
        public virtual DbSet<bom_validation_rule_detail> bom_validation_rule_detail { get; set; }
        public virtual DbSet<bottle_manage> bottle_manage { get; set; }
        public virtual DbSet<carrier> carrier { get; set; }
        public virtual DbSet<carrier_express_carrier_filter> carrier_express_carrier_filter { get; set; }
        public virtual DbSet<carrier_interface> carrier_interface { get; set; }
        public virtual DbSet<carrier_waybill> carrier_waybill { get; set; }
        public virtual DbSet<carton> carton { get; set; }
        public virtual DbSet<carton_constraint> carton_constraint { get; set; }
        public virtual DbSet<carton_rule> carton_rule { get; set; }
        public virtual DbSet<carton_rule_detail> carton_rule_detail { get; set; }
        public virtual DbSet<cnt_gen_id> cnt_gen_id { get; set; }
        public virtual DbSet<code> code { get; set; }
        public virtual DbSet<code_driven_action> code_driven_action { get; set; }
        public virtual DbSet<code_setting> code_setting { get; set; }
        public virtual DbSet<collaborate_share_data> collaborate_share_data { get; set; }
        public virtual DbSet<component_relation> component_relation { get; set; }
        public virtual DbSet<condition_component> condition_component { get; set; }
        public virtual DbSet<config_detail> config_detail { get; set; }
        public virtual DbSet<constraints> constraints { get; set; }
        public virtual DbSet<constraints_detail> constraints_detail { get; set; }
        public virtual DbSet<consumables_history> consumables_history { get; set; }
        public virtual DbSet<consumables_match_rule> consumables_match_rule { get; set; }
        public virtual DbSet<consumables_match_rule_detail> consumables_match_rule_detail { get; set; }
        public virtual DbSet<consumables_match_rule_setting> consumables_match_rule_setting { get; set; }
        public virtual DbSet<container> container { get; set; }
        public virtual DbSet<control_declaration> control_declaration { get; set; }
        public virtual DbSet<converge_review_record> converge_review_record { get; set; }
        public virtual DbSet<copy_data_config> copy_data_config { get; set; }
        public virtual DbSet<custom_data_source> custom_data_source { get; set; }
        /// <summary>
        /// The customers property further down returns Set&lt;customer&gt;(), and the context keeps
        /// one set per type, so both names reach the same set and the same tracked entities.
        /// </summary>
        public virtual DbSet<customer> customer { get; set; }
        public virtual DbSet<customer_container> customer_container { get; set; }
        public virtual DbSet<customer_declaration_info> customer_declaration_info { get; set; }
        public virtual DbSet<customization_status> customization_status { get; set; }
        public virtual DbSet<customized_function> customized_function { get; set; }
        public virtual DbSet<data_default_rule> data_default_rule { get; set; }
        public virtual DbSet<data_default_rule_detail> data_default_rule_detail { get; set; }
        public virtual DbSet<data_default_rule_setting> data_default_rule_setting { get; set; }
        public virtual DbSet<data_insulate> data_insulate { get; set; }
        public virtual DbSet<data_insulate_role> data_insulate_role { get; set; }
        public virtual DbSet<data_insulate_rule> data_insulate_rule { get; set; }
        public virtual DbSet<data_insulate_user> data_insulate_user { get; set; }
        public virtual DbSet<data_update_setting> data_update_setting { get; set; }
        public virtual DbSet<decomposing_in_rule> decomposing_in_rule { get; set; }
        public virtual DbSet<decomposing_in_rule_detail> decomposing_in_rule_detail { get; set; }
        public virtual DbSet<delivery_request> delivery_request { get; set; }
        public virtual DbSet<deliverylocation> deliverylocation { get; set; }
        public virtual DbSet<destination_loc_rule> destination_loc_rule { get; set; }
        public virtual DbSet<destination_loc_rule_detail> destination_loc_rule_detail { get; set; }
        public virtual DbSet<destination_loc_rule_sort> destination_loc_rule_sort { get; set; }
        public virtual DbSet<devan_type> devan_type { get; set; }
        public virtual DbSet<devan_type_bomflow> devan_type_bomflow { get; set; }
        public virtual DbSet<devan_type_soflow> devan_type_soflow { get; set; }
        public virtual DbSet<devan_type_wo_flow> devan_type_wo_flow { get; set; }
        public virtual DbSet<device_interactive_operation> device_interactive_operation { get; set; }
        public virtual DbSet<device_interactive_task> device_interactive_task { get; set; }
        public virtual DbSet<device_interactive_task_bak> device_interactive_task_bak { get; set; }
        public virtual DbSet<device_interactive_task_dbak> device_interactive_task_dbak { get; set; }
        public virtual DbSet<device_interactive_task_detail> device_interactive_task_detail { get; set; }
        public virtual DbSet<device_interactive_task_rbak> device_interactive_task_rbak { get; set; }
        public virtual DbSet<device_interactive_task_resp> device_interactive_task_resp { get; set; }
        public virtual DbSet<device_task_rule> device_task_rule { get; set; }
        public virtual DbSet<device_task_rule_default> device_task_rule_default { get; set; }
        public virtual DbSet<device_task_rule_detail> device_task_rule_detail { get; set; }
        public virtual DbSet<disassembly_bom_detail> disassembly_bom_detail { get; set; }
        public virtual DbSet<disassembly_detail> disassembly_detail { get; set; }
        public virtual DbSet<disassembly_order> disassembly_order { get; set; }
        public virtual DbSet<disassembly_pick_detail> disassembly_pick_detail { get; set; }
        public virtual DbSet<disassembly_putaway_detail> disassembly_putaway_detail { get; set; }
        public virtual DbSet<disassembly_status> disassembly_status { get; set; }
        public virtual DbSet<distribute_customer> distribute_customer { get; set; }
        public virtual DbSet<distribute_rule> distribute_rule { get; set; }
        public virtual DbSet<distribute_rule_detail> distribute_rule_detail { get; set; }
        public virtual DbSet<distribute_rule_relation> distribute_rule_relation { get; set; }
        public virtual DbSet<do_print_detail> do_print_detail { get; set; }
        public virtual DbSet<driver> driver { get; set; }
        public virtual DbSet<early_warning_calc_field> early_warning_calc_field { get; set; }
        public virtual DbSet<early_warning_notice_template> early_warning_notice_template { get; set; }
        public virtual DbSet<early_warning_result_contract> early_warning_result_contract { get; set; }
        public virtual DbSet<early_warning_result_inv> early_warning_result_inv { get; set; }
        public virtual DbSet<early_warning_rule> early_warning_rule { get; set; }
        public virtual DbSet<early_warning_rule_detail> early_warning_rule_detail { get; set; }
        public virtual DbSet<early_warning_rule_notice> early_warning_rule_notice { get; set; }
        public virtual DbSet<ecp_carrier_service> ecp_carrier_service { get; set; }
        public virtual DbSet<ecp_cross_dock> ecp_cross_dock { get; set; }
        public virtual DbSet<ecp_padheight> ecp_padheight { get; set; }
        public virtual DbSet<ecp_stock_loc_map> ecp_stock_loc_map { get; set; }
        public virtual DbSet<electronic_book> electronic_book { get; set; }
        public virtual DbSet<employees> employees { get; set; }
        public virtual DbSet<equipment_cargo> equipment_cargo { get; set; }
        public virtual DbSet<equipment_gps> equipment_gps { get; set; }
        public virtual DbSet<equipment_management> equipment_management { get; set; }
        public virtual DbSet<equipment_work_bench_setting> equipment_work_bench_setting { get; set; }
        public virtual DbSet<erp_inv_compare> erp_inv_compare { get; set; }
        public virtual DbSet<erp_inv_compare_detail> erp_inv_compare_detail { get; set; }
        public virtual DbSet<erp_inv_compare_erp_inv> erp_inv_compare_erp_inv { get; set; }
        public virtual DbSet<erp_inv_compare_field_set> erp_inv_compare_field_set { get; set; }
        public virtual DbSet<erp_inv_compare_set> erp_inv_compare_set { get; set; }
        public virtual DbSet<event_log> event_log { get; set; }
        public virtual DbSet<evtatro_engineer_vinv> evtatro_engineer_vinv { get; set; }
        public virtual DbSet<evtatro_physical_vinv> evtatro_physical_vinv { get; set; }
        public virtual DbSet<exception_desc> exception_desc { get; set; }
        public virtual DbSet<exit_assign_rule> exit_assign_rule { get; set; }
        public virtual DbSet<exit_assign_rule_detail> exit_assign_rule_detail { get; set; }
        public virtual DbSet<exppress_companyto_suppliercode> exppress_companyto_suppliercode { get; set; }
        public virtual DbSet<ext_supplier> ext_supplier { get; set; }
        public virtual DbSet<flow_strategy_dtl> flow_strategy_dtl { get; set; }
        public virtual DbSet<flw_adj_types> flw_adj_types { get; set; }
        public virtual DbSet<flw_cnt_types> flw_cnt_types { get; set; }
        public virtual DbSet<flw_exec_modes> flw_exec_modes { get; set; }
        public virtual DbSet<flw_ob_rcpt_types> flw_ob_rcpt_types { get; set; }
        public virtual DbSet<flw_ob_types> flw_ob_types { get; set; }
        public virtual DbSet<freight_rate_bill> freight_rate_bill { get; set; }
        public virtual DbSet<function_status> function_status { get; set; }
        public virtual DbSet<functionlut> functionlut { get; set; }
        public virtual DbSet<garbetro_wcs_equipment_failure_confirm> garbetro_wcs_equipment_failure_confirm { get; set; }
        public virtual DbSet<garbetro_wcs_full_case_replenishment_confirm> garbetro_wcs_full_case_replenishment_confirm { get; set; }
        public virtual DbSet<garbetro_wcs_task_confirm> garbetro_wcs_task_confirm { get; set; }
        public virtual DbSet<generate_task_rule> generate_task_rule { get; set; }
        public virtual DbSet<generate_task_rule_detail> generate_task_rule_detail { get; set; }
        public virtual DbSet<go_list> go_list { get; set; }
        public virtual DbSet<grid_port> grid_port { get; set; }
        public virtual DbSet<grid_port_order_filter> grid_port_order_filter { get; set; }
        public virtual DbSet<grid_port_rule> grid_port_rule { get; set; }
        public virtual DbSet<grid_port_rule_detail> grid_port_rule_detail { get; set; }
        public virtual DbSet<grid_port_rule_setting_detail> grid_port_rule_setting_detail { get; set; }
        public virtual DbSet<grid_port_sequence> grid_port_sequence { get; set; }
        public virtual DbSet<group_support_rule> group_support_rule { get; set; }
        public virtual DbSet<group_support_strategy> group_support_strategy { get; set; }
        public virtual DbSet<handlabel_order> handlabel_order { get; set; }
        public virtual DbSet<handlabel_order_detail> handlabel_order_detail { get; set; }
        public virtual DbSet<handlabel_order_status> handlabel_order_status { get; set; }
        public virtual DbSet<handover_order> handover_order { get; set; }
        public virtual DbSet<handover_order_detail> handover_order_detail { get; set; }
        public virtual DbSet<handover_order_status> handover_order_status { get; set; }
        public virtual DbSet<ib_order_type> ib_order_type { get; set; }
        public virtual DbSet<ib_order_type_asn_flow> ib_order_type_asn_flow { get; set; }
        public virtual DbSet<ib_order_type_po_flow> ib_order_type_po_flow { get; set; }
        public virtual DbSet<idm_dlv_std> idm_dlv_std { get; set; }
        public virtual DbSet<import> import { get; set; }
        public virtual DbSet<import_data> import_data { get; set; }
        public virtual DbSet<import_setting> import_setting { get; set; }
        public virtual DbSet<import_setting_detail> import_setting_detail { get; set; }
        public virtual DbSet<interface_setting> interface_setting { get; set; }
        /// <summary>
        /// Header, detail and status tables such as inv_adj, inv_adj_detail and inv_adj_status have
        /// no relationship in OnModelCreating. EF therefore applies no cascade between them, and
        /// deleting an inv_adj row leaves its detail and status rows for the caller to handle.
        /// </summary>
        public virtual DbSet<inv_adj> inv_adj { get; set; }
        public virtual DbSet<inv_adj_detail> inv_adj_detail { get; set; }
        public virtual DbSet<inv_adj_status> inv_adj_status { get; set; }
        public virtual DbSet<inv_alloc_strategy> inv_alloc_strategy { get; set; }
        public virtual DbSet<inv_alloc_strategy_detail> inv_alloc_strategy_detail { get; set; }
        public virtual DbSet<inv_arrange> inv_arrange { get; set; }
        public virtual DbSet<inv_arrange_detail> inv_arrange_detail { get; set; }
        public virtual DbSet<inv_arrange_detail_history> inv_arrange_detail_history { get; set; }
        public virtual DbSet<inv_arrange_pick_detail> inv_arrange_pick_detail { get; set; }
        public virtual DbSet<inv_arrange_status> inv_arrange_status { get; set; }
        public virtual DbSet<inv_attrset_rule> inv_attrset_rule { get; set; }
        public virtual DbSet<inv_count> inv_count { get; set; }
        public virtual DbSet<inv_count_constraint_detail> inv_count_constraint_detail { get; set; }
        public virtual DbSet<inv_count_detail> inv_count_detail { get; set; }
        public virtual DbSet<inv_count_difference_rule> inv_count_difference_rule { get; set; }
        public virtual DbSet<inv_count_plan> inv_count_plan { get; set; }
        public virtual DbSet<inv_count_plan_status> inv_count_plan_status { get; set; }
        public virtual DbSet<inv_count_rule> inv_count_rule { get; set; }
        public virtual DbSet<inv_count_rule_detail> inv_count_rule_detail { get; set; }
        public virtual DbSet<inv_count_serial> inv_count_serial { get; set; }
        public virtual DbSet<inv_count_sort> inv_count_sort { get; set; }
        public virtual DbSet<inv_count_status> inv_count_status { get; set; }
        public virtual DbSet<inv_filter_component> inv_filter_component { get; set; }
        public virtual DbSet<inv_hold> inv_hold { get; set; }
        public virtual DbSet<inv_hold_detail> inv_hold_detail { get; set; }
        public virtual DbSet<inv_info_client> inv_info_client { get; set; }
        public virtual DbSet<inv_key_lot> inv_key_lot { get; set; }
        public virtual DbSet<inv_loc_middle> inv_loc_middle { get; set; }
        /// <summary>
        /// inv_lot is the principal of a one-to-one with lot_attribute on LOT. lot_attribute is
        /// also its own DbSet, so its rows can be queried directly without going through inv_lot.
        /// </summary>
        public virtual DbSet<inv_lot> inv_lot { get; set; }
        public virtual DbSet<inv_lot_loc_lpn_case> inv_lot_loc_lpn_case { get; set; }
        public virtual DbSet<inv_move> inv_move { get; set; }
        public virtual DbSet<inv_move_detail> inv_move_detail { get; set; }
        public virtual DbSet<inv_move_pick_detail> inv_move_pick_detail { get; set; }
        public virtual DbSet<inv_move_serial_detail> inv_move_serial_detail { get; set; }
        public virtual DbSet<inv_move_status> inv_move_status { get; set; }
        public virtual DbSet<inv_otransfer> inv_otransfer { get; set; }
        public virtual DbSet<inv_otransfer_detail> inv_otransfer_detail { get; set; }
        public virtual DbSet<inv_otransfer_detail_udf> inv_otransfer_detail_udf { get; set; }
        public virtual DbSet<inv_otransfer_opick_detail> inv_otransfer_opick_detail { get; set; }
        public virtual DbSet<inv_otransfer_status> inv_otransfer_status { get; set; }
        public virtual DbSet<inv_random_count_rule> inv_random_count_rule { get; set; }
        public virtual DbSet<inv_replenishment> inv_replenishment { get; set; }
        public virtual DbSet<inv_replenishment_execute> inv_replenishment_execute { get; set; }
        public virtual DbSet<inv_replenishment_execute_seq> inv_replenishment_execute_seq { get; set; }
        public virtual DbSet<inv_sel_strategy> inv_sel_strategy { get; set; }
        public virtual DbSet<inv_sel_strategy_level> inv_sel_strategy_level { get; set; }
        public virtual DbSet<inv_serial> inv_serial { get; set; }
        public virtual DbSet<inv_serial_trade> inv_serial_trade { get; set; }
        public virtual DbSet<inv_sku_loc> inv_sku_loc { get; set; }
        public virtual DbSet<inv_sort_component> inv_sort_component { get; set; }
        public virtual DbSet<inv_trans> inv_trans { get; set; }
        public virtual DbSet<inv_trans_sluggish> inv_trans_sluggish { get; set; }
        public virtual DbSet<inv_transfer> inv_transfer { get; set; }
        public virtual DbSet<inv_transfer_batch_status> inv_transfer_batch_status { get; set; }
        public virtual DbSet<inv_transfer_detail> inv_transfer_detail { get; set; }
        public virtual DbSet<inv_transfer_pick_detail> inv_transfer_pick_detail { get; set; }
        public virtual DbSet<inv_transfer_status> inv_transfer_status { get; set; }
        public virtual DbSet<invcompare> invcompare { get; set; }
        public virtual DbSet<invcomparedetail> invcomparedetail { get; set; }
        public virtual DbSet<inventory_history> inventory_history { get; set; }
        public virtual DbSet<inventory_history_bak> inventory_history_bak { get; set; }
        public virtual DbSet<inventory_operation> inventory_operation { get; set; }
        public virtual DbSet<inventory_transfer_serial> inventory_transfer_serial { get; set; }
        public virtual DbSet<item_material> item_material { get; set; }
        public virtual DbSet<jaldaren_shipping_weighing_log> jaldaren_shipping_weighing_log { get; set; }
        public virtual DbSet<kitting_type> kitting_type { get; set; }
        public virtual DbSet<kitting_type_soflow> kitting_type_soflow { get; set; }
        public virtual DbSet<kitting_type_wo_flow> kitting_type_wo_flow { get; set; }
        public virtual DbSet<label> label { get; set; }
        public virtual DbSet<label_generate_rule> label_generate_rule { get; set; }
        public virtual DbSet<label_manage> label_manage { get; set; }
        public virtual DbSet<label_printing_setting> label_printing_setting { get; set; }
        public virtual DbSet<labour_task_detail> labour_task_detail { get; set; }
        public virtual DbSet<load_order> load_order { get; set; }
        public virtual DbSet<load_order_detail> load_order_detail { get; set; }
        public virtual DbSet<load_plan_detail> load_plan_detail { get; set; }
        public virtual DbSet<load_seal> load_seal { get; set; }
        public virtual DbSet<load_serial> load_serial { get; set; }
        public virtual DbSet<load_status> load_status { get; set; }
        public virtual DbSet<load_transfer> load_transfer { get; set; }
        public virtual DbSet<load_transfer_detail> load_transfer_detail { get; set; }
        /// <summary>
        /// loc and location are distinct types with distinct tables. The locations alias returns
        /// location, and the inv_lot_loc_lpn_case collection is configured on location, not loc.
        /// </summary>
        public virtual DbSet<loc> loc { get; set; }
        public virtual DbSet<loc_type> loc_type { get; set; }
        public virtual DbSet<location> location { get; set; }
        public virtual DbSet<location_converge> location_converge { get; set; }
        public virtual DbSet<location_converge_order_filter> location_converge_order_filter { get; set; }
        public virtual DbSet<location_converge_rule> location_converge_rule { get; set; }
        public virtual DbSet<location_converge_rule_detail> location_converge_rule_detail { get; set; }
        public virtual DbSet<location_detail> location_detail { get; set; }
        public virtual DbSet<location_occupied> location_occupied { get; set; }
        public virtual DbSet<location_pick_route> location_pick_route { get; set; }
        public virtual DbSet<location_pick_route_authorization> location_pick_route_authorization { get; set; }
        public virtual DbSet<location_pick_route_container> location_pick_route_container { get; set; }
        public virtual DbSet<location_scan> location_scan { get; set; }
        public virtual DbSet<location_template> location_template { get; set; }
        public virtual DbSet<long_barcode_rule> long_barcode_rule { get; set; }
        public virtual DbSet<long_barcode_rule_analysis> long_barcode_rule_analysis { get; set; }
        public virtual DbSet<long_barcode_rule_detail> long_barcode_rule_detail { get; set; }
        public virtual DbSet<long_barcode_rule_filter> long_barcode_rule_filter { get; set; }
        public virtual DbSet<lot_attribute> lot_attribute { get; set; }
        public virtual DbSet<lot_attribute_code> lot_attribute_code { get; set; }
        public virtual DbSet<lot_key_attribute> lot_key_attribute { get; set; }
        public virtual DbSet<lot_template> lot_template { get; set; }
        public virtual DbSet<lot_template_attribute> lot_template_attribute { get; set; }
        public virtual DbSet<lot_template_detail> lot_template_detail { get; set; }
        public virtual DbSet<lotparam_new> lotparam_new { get; set; }
        public virtual DbSet<lpn> lpn { get; set; }
        public virtual DbSet<lpn_bom> lpn_bom { get; set; }
        public virtual DbSet<lpn_detail> lpn_detail { get; set; }
        public virtual DbSet<lpn_loc_used> lpn_loc_used { get; set; }
        public virtual DbSet<maintenance_order> maintenance_order { get; set; }
        public virtual DbSet<maintenance_order_detail> maintenance_order_detail { get; set; }
        public virtual DbSet<maintenance_order_status> maintenance_order_status { get; set; }
        public virtual DbSet<maintenance_plan> maintenance_plan { get; set; }
        public virtual DbSet<maintenance_plan_status> maintenance_plan_status { get; set; }
        public virtual DbSet<maintenance_tracking> maintenance_tracking { get; set; }
        public virtual DbSet<maintenance_tracking_detail> maintenance_tracking_detail { get; set; }
        public virtual DbSet<manual_allocate> manual_allocate { get; set; }
        public virtual DbSet<manufacture_plan> manufacture_plan { get; set; }
        public virtual DbSet<manufacture_required> manufacture_required { get; set; }
        public virtual DbSet<mc_order_bill> mc_order_bill { get; set; }
        public virtual DbSet<merge_rule> merge_rule { get; set; }
        public virtual DbSet<merge_rule_detail> merge_rule_detail { get; set; }
        public virtual DbSet<merge_rule_filter_detail> merge_rule_filter_detail { get; set; }
        public virtual DbSet<message_err_subscription> message_err_subscription { get; set; }
        public virtual DbSet<mh_uom> mh_uom { get; set; }
        public virtual DbSet<mobile_menu_action> mobile_menu_action { get; set; }
        public virtual DbSet<mobile_menu_dtl> mobile_menu_dtl { get; set; }
        public virtual DbSet<multi_platform> multi_platform { get; set; }
        public virtual DbSet<multipoint_carry_rule> multipoint_carry_rule { get; set; }
        public virtual DbSet<multipoint_carry_rule_detail> multipoint_carry_rule_detail { get; set; }
        public virtual DbSet<next_number_gen> next_number_gen { get; set; }
        public virtual DbSet<norveria_productuse_record> norveria_productuse_record { get; set; }
        public virtual DbSet<ob_item_event_lut> ob_item_event_lut { get; set; }
        public virtual DbSet<ob_order_strategy> ob_order_strategy { get; set; }
        public virtual DbSet<ob_order_strategy_detail> ob_order_strategy_detail { get; set; }
        public virtual DbSet<ob_order_strategy_wh> ob_order_strategy_wh { get; set; }
        public virtual DbSet<ob_order_type> ob_order_type { get; set; }
        public virtual DbSet<ob_order_type_soflow> ob_order_type_soflow { get; set; }
        public virtual DbSet<ob_order_type_wo_flow> ob_order_type_wo_flow { get; set; }
        public virtual DbSet<ob_route_operation> ob_route_operation { get; set; }
        public virtual DbSet<ob_route_path> ob_route_path { get; set; }
        public virtual DbSet<ob_route_rule> ob_route_rule { get; set; }
        public virtual DbSet<ob_route_rule_detail> ob_route_rule_detail { get; set; }
        public virtual DbSet<og_report> og_report { get; set; }
        public virtual DbSet<og_report_detail> og_report_detail { get; set; }
        public virtual DbSet<oms_trans_data> oms_trans_data { get; set; }
        public virtual DbSet<operation_check_name_detail> operation_check_name_detail { get; set; }
        public virtual DbSet<operation_check_rule> operation_check_rule { get; set; }
        public virtual DbSet<operation_check_rule_detail> operation_check_rule_detail { get; set; }
        public virtual DbSet<operation_check_rule_role> operation_check_rule_role { get; set; }
        public virtual DbSet<operation_check_rule_user> operation_check_rule_user { get; set; }
        public virtual DbSet<operation_error_log> operation_error_log { get; set; }
        public virtual DbSet<operation_rule_order_filter> operation_rule_order_filter { get; set; }
        public virtual DbSet<order_cancel_record> order_cancel_record { get; set; }
        public virtual DbSet<order_change_history> order_change_history { get; set; }
        public virtual DbSet<order_type_rule> order_type_rule { get; set; }
        public virtual DbSet<order_type_rule_detail> order_type_rule_detail { get; set; }
        public virtual DbSet<order_validation_rule> order_validation_rule { get; set; }
        /// <summary>
        /// owner is the principal of receipt.owner in OnModelCreating, matched on OWNER_ID, and the
        /// owners alias returns this same set. vowner, further down, reads a view and is a
        /// different type.
        /// </summary>
        public virtual DbSet<owner> owner { get; set; }
        public virtual DbSet<owner_alr_setting> owner_alr_setting { get; set; }
        public virtual DbSet<owner_group> owner_group { get; set; }
        public virtual DbSet<owner_inv_setting> owner_inv_setting { get; set; }
        public virtual DbSet<owner_inv_setting_filter> owner_inv_setting_filter { get; set; }
        public virtual DbSet<owner_inv_setting_list> owner_inv_setting_list { get; set; }
        public virtual DbSet<owner_inv_setting_udf> owner_inv_setting_udf { get; set; }
        public virtual DbSet<owner_op_setting> owner_op_setting { get; set; }
        public virtual DbSet<owner_op_setting_filter> owner_op_setting_filter { get; set; }
        public virtual DbSet<owner_op_setting_list> owner_op_setting_list { get; set; }
        public virtual DbSet<owner_op_setting_udf> owner_op_setting_udf { get; set; }
        public virtual DbSet<owner_rp_setting> owner_rp_setting { get; set; }
        public virtual DbSet<owner_rp_setting_filter> owner_rp_setting_filter { get; set; }
        public virtual DbSet<owner_rp_setting_list> owner_rp_setting_list { get; set; }
        public virtual DbSet<owner_rp_setting_udf> owner_rp_setting_udf { get; set; }
        public virtual DbSet<owner_type_setting> owner_type_setting { get; set; }
        public virtual DbSet<owner_work_setting> owner_work_setting { get; set; }
        public virtual DbSet<pack> pack { get; set; }
        public virtual DbSet<packDetailInfo> packDetailInfo { get; set; }
        public virtual DbSet<pack_detail> pack_detail { get; set; }
        public virtual DbSet<pack_uom> pack_uom { get; set; }
        public virtual DbSet<palletized_rule> palletized_rule { get; set; }
        public virtual DbSet<parcel_transmit_address> parcel_transmit_address { get; set; }
        public virtual DbSet<parcel_transmit_area> parcel_transmit_area { get; set; }
        public virtual DbSet<parcel_transmit_postcode> parcel_transmit_postcode { get; set; }
        public virtual DbSet<parcel_transmit_remote> parcel_transmit_remote { get; set; }
        public virtual DbSet<passage> passage { get; set; }
        public virtual DbSet<passage_detail> passage_detail { get; set; }
        public virtual DbSet<payment_mode> payment_mode { get; set; }
        public virtual DbSet<pda_sort_rule> pda_sort_rule { get; set; }
        public virtual DbSet<pda_sort_rule_dtl> pda_sort_rule_dtl { get; set; }
        public virtual DbSet<period_setting> period_setting { get; set; }
        public virtual DbSet<person_productivity> person_productivity { get; set; }
        public virtual DbSet<personnel_manage> personnel_manage { get; set; }
        public virtual DbSet<pfep> pfep { get; set; }
        public virtual DbSet<pfep_production_line> pfep_production_line { get; set; }
        public virtual DbSet<pfep_vendor> pfep_vendor { get; set; }
        public virtual DbSet<pick_detail> pick_detail { get; set; }
        public virtual DbSet<platform> platform { get; set; }
        public virtual DbSet<pos_trans_reponse_record> pos_trans_reponse_record { get; set; }
        public virtual DbSet<pos_trans_request_record> pos_trans_request_record { get; set; }
        public virtual DbSet<postcode_tonedeliverylocation> postcode_tonedeliverylocation { get; set; }
        public virtual DbSet<pre_post_component> pre_post_component { get; set; }
        public virtual DbSet<preallocate_rule> preallocate_rule { get; set; }
        public virtual DbSet<preallocate_rule_detail> preallocate_rule_detail { get; set; }
        public virtual DbSet<print_point> print_point { get; set; }
        public virtual DbSet<print_point_detail> print_point_detail { get; set; }
        public virtual DbSet<print_record_history> print_record_history { get; set; }
        public virtual DbSet<print_template> print_template { get; set; }
        public virtual DbSet<produce_scrap> produce_scrap { get; set; }
        public virtual DbSet<produce_scrap_loss_detail> produce_scrap_loss_detail { get; set; }
        public virtual DbSet<produce_scrap_rejects> produce_scrap_rejects { get; set; }
        public virtual DbSet<produce_scrap_status> produce_scrap_status { get; set; }
        public virtual DbSet<production_line> production_line { get; set; }
        public virtual DbSet<production_shift> production_shift { get; set; }
        public virtual DbSet<production_statistical> production_statistical { get; set; }
        public virtual DbSet<production_statistical_status> production_statistical_status { get; set; }
        public virtual DbSet<production_stockup_detail> production_stockup_detail { get; set; }
        public virtual DbSet<prt_template> prt_template { get; set; }
        public virtual DbSet<purchase_contract> purchase_contract { get; set; }
        public virtual DbSet<purchase_order_detail> purchase_order_detail { get; set; }
        public virtual DbSet<putaway_detail> putaway_detail { get; set; }
        public virtual DbSet<putaway_rule> putaway_rule { get; set; }
        public virtual DbSet<putaway_rule_detail> putaway_rule_detail { get; set; }
        public virtual DbSet<putaway_rule_order_filter> putaway_rule_order_filter { get; set; }
        public virtual DbSet<putaway_rule_paras_detail> putaway_rule_paras_detail { get; set; }
        public virtual DbSet<putaway_rule_receiving_filter> putaway_rule_receiving_filter { get; set; }
        public virtual DbSet<putaway_rule_sku_filter> putaway_rule_sku_filter { get; set; }
        public virtual DbSet<putaway_rule_sort> putaway_rule_sort { get; set; }
        public virtual DbSet<putaway_strategy> putaway_strategy { get; set; }
        public virtual DbSet<putaway_strategy_detail> putaway_strategy_detail { get; set; }
        public virtual DbSet<putaway_strategy_sort> putaway_strategy_sort { get; set; }
        public virtual DbSet<putaway_strategy_sql> putaway_strategy_sql { get; set; }
        public virtual DbSet<putaway_task> putaway_task { get; set; }
        public virtual DbSet<putaway_task_detail> putaway_task_detail { get; set; }
        public virtual DbSet<qc> qc { get; set; }
        public virtual DbSet<qc_detail> qc_detail { get; set; }
        public virtual DbSet<qc_detail_history> qc_detail_history { get; set; }
        public virtual DbSet<qc_detail_result> qc_detail_result { get; set; }
        public virtual DbSet<qc_rule> qc_rule { get; set; }
        public virtual DbSet<qc_rule_detail> qc_rule_detail { get; set; }
        public virtual DbSet<qc_rule_detail_filter> qc_rule_detail_filter { get; set; }
        public virtual DbSet<qc_rule_receipt_filter> qc_rule_receipt_filter { get; set; }
        public virtual DbSet<qr_review_loading_log> qr_review_loading_log { get; set; }
        public virtual DbSet<rc_role_manage> rc_role_manage { get; set; }
        public virtual DbSet<rcv_receipt_header> rcv_receipt_header { get; set; }
        /// <summary>
        /// receipt has the most relationships configured below: owner, details and five one-to-one
        /// rows. With lazy-loading proxies, each navigation read on a queried receipt costs its own
        /// query the first time. Looping over 100 receipts and reading receipt_detail on each
        /// issues 100 further queries unless the first query used Include.
        /// </summary>
        public virtual DbSet<receipt> receipt { get; set; }
        public virtual DbSet<receipt_appointment_detail> receipt_appointment_detail { get; set; }
        public virtual DbSet<receipt_arrival> receipt_arrival { get; set; }
        public virtual DbSet<receipt_detail> receipt_detail { get; set; }
        public virtual DbSet<receipt_detail_cancel_history> receipt_detail_cancel_history { get; set; }
        public virtual DbSet<receipt_detail_history> receipt_detail_history { get; set; }
        public virtual DbSet<receipt_detail_lot> receipt_detail_lot { get; set; }
        public virtual DbSet<receipt_detail_lpn> receipt_detail_lpn { get; set; }
        public virtual DbSet<receipt_detail_lpn_view> receipt_detail_lpn_view { get; set; }
        public virtual DbSet<receipt_detail_udf> receipt_detail_udf { get; set; }
        public virtual DbSet<receipt_equipment_detail> receipt_equipment_detail { get; set; }
        public virtual DbSet<receipt_equipment_list> receipt_equipment_list { get; set; }
        public virtual DbSet<receipt_equipment_status> receipt_equipment_status { get; set; }
        public virtual DbSet<receipt_loc_appointment> receipt_loc_appointment { get; set; }
        public virtual DbSet<receipt_operation> receipt_operation { get; set; }
        public virtual DbSet<receipt_pallets_detail> receipt_pallets_detail { get; set; }
        public virtual DbSet<receipt_pound_detail> receipt_pound_detail { get; set; }
        public virtual DbSet<receipt_process> receipt_process { get; set; }
        public virtual DbSet<receipt_process_list> receipt_process_list { get; set; }
        public virtual DbSet<receipt_serial_detail> receipt_serial_detail { get; set; }
        public virtual DbSet<receipt_serial_detail_history> receipt_serial_detail_history { get; set; }
        public virtual DbSet<receipt_sign_detail> receipt_sign_detail { get; set; }
        public virtual DbSet<receipt_trade_partner> receipt_trade_partner { get; set; }
        public virtual DbSet<receipt_transport> receipt_transport { get; set; }
        public virtual DbSet<receipt_type_rule> receipt_type_rule { get; set; }
        public virtual DbSet<receipt_udf> receipt_udf { get; set; }
        public virtual DbSet<receipt_validation_detail> receipt_validation_detail { get; set; }
        public virtual DbSet<related_equipment_management> related_equipment_management { get; set; }
        public virtual DbSet<relay_rule_set> relay_rule_set { get; set; }
        public virtual DbSet<relay_rule_set_detail> relay_rule_set_detail { get; set; }
        public virtual DbSet<relay_selection_rule> relay_selection_rule { get; set; }
        public virtual DbSet<relay_selection_rule_detail> relay_selection_rule_detail { get; set; }
        public virtual DbSet<replacement_order> replacement_order { get; set; }
        public virtual DbSet<replacement_order_detail> replacement_order_detail { get; set; }
        /// <summary>
        /// replenishment rows get the EQUIPMENT_CODE default configured at the end of
        /// OnModelCreating. The other replenishment tables here have no such default.
        /// </summary>
        public virtual DbSet<replenishment> replenishment { get; set; }
        public virtual DbSet<replenishmentInv> replenishmentInv { get; set; }
        public virtual DbSet<replenishment_advice_order> replenishment_advice_order { get; set; }
        public virtual DbSet<replenishment_advice_order_detail> replenishment_advice_order_detail { get; set; }
        public virtual DbSet<replenishment_location_filter> replenishment_location_filter { get; set; }
        public virtual DbSet<replenishment_log> replenishment_log { get; set; }
        public virtual DbSet<replenishment_lot_filter> replenishment_lot_filter { get; set; }
        public virtual DbSet<replenishment_order_filter> replenishment_order_filter { get; set; }
        public virtual DbSet<replenishment_setting_adj> replenishment_setting_adj { get; set; }
        /// <summary>
        /// The lines of one template are found by filtering on REPLENISHMENT_TEMPLATE_ID.
        /// replenishment_template has no navigation to them, so there is nothing to Include.
        /// </summary>
        public virtual DbSet<replenishment_sku_filter> replenishment_sku_filter { get; set; }
        /// <summary>
        /// This set is also reachable as Replenishment_template, which returns this property, so
        /// both names give the same set. On its entities, SKU_REPLENISHMENTs is ignored by the
        /// model and holds only what the caller put in it.
        /// </summary>
        public virtual DbSet<replenishment_template> replenishment_template { get; set; }
        public virtual DbSet<review_carton_type> review_carton_type { get; set; }
        public virtual DbSet<review_carton_type_detail> review_carton_type_detail { get; set; }
        public virtual DbSet<review_pack_constraint_filter> review_pack_constraint_filter { get; set; }
        public virtual DbSet<review_packing_effect_filter> review_packing_effect_filter { get; set; }
        public virtual DbSet<review_packing_rule> review_packing_rule { get; set; }
        public virtual DbSet<review_work_bench_setting> review_work_bench_setting { get; set; }
        public virtual DbSet<rework_lot_transfer> rework_lot_transfer { get; set; }
        public virtual DbSet<rf_editor_defaults> rf_editor_defaults { get; set; }
        public virtual DbSet<rf_order_trans_types> rf_order_trans_types { get; set; }
        public virtual DbSet<rf_order_types_newmes> rf_order_types_newmes { get; set; }
        public virtual DbSet<road_order> road_order { get; set; }
        public virtual DbSet<road_order_detail> road_order_detail { get; set; }
        /// <summary>
        /// The four rotation_rule tables share ROTATION_RULE_ID, but OnModelCreating configures no
        /// relationship among them. A rule's details, groups and filters therefore come from
        /// separate queries or explicit joins.
        /// </summary>
        public virtual DbSet<rotation_rule> rotation_rule { get; set; }
        public virtual DbSet<rotation_rule_detail> rotation_rule_detail { get; set; }
        public virtual DbSet<rotation_rule_group> rotation_rule_group { get; set; }
        public virtual DbSet<rotation_rule_group_inv_filter> rotation_rule_group_inv_filter { get; set; }
        public virtual DbSet<route> route { get; set; }
        public virtual DbSet<routea_rule> routea_rule { get; set; }
        public virtual DbSet<rule_regular_expression> rule_regular_expression { get; set; }
        /// <summary>
        /// The same holds for the sampling container tables. Header, detail, status, task, task
        /// detail and diff are linked only by id values such as SAMPLING_CONTAINER_ID and
        /// SAMPLING_TASK_ID, which queries must join on explicitly.
        /// </summary>
        public virtual DbSet<sampling_container> sampling_container { get; set; }
        public virtual DbSet<sampling_container_detail> sampling_container_detail { get; set; }
        public virtual DbSet<sampling_container_status> sampling_container_status { get; set; }
        public virtual DbSet<sampling_container_task> sampling_container_task { get; set; }
        public virtual DbSet<sampling_container_task_detail> sampling_container_task_detail { get; set; }
        public virtual DbSet<sampling_container_task_diff> sampling_container_task_diff { get; set; }
        public virtual DbSet<sampling_ratio> sampling_ratio { get; set; }
        public virtual DbSet<seal> seal { get; set; }
        public virtual DbSet<serial_collect_ratio> serial_collect_ratio { get; set; }
        public virtual DbSet<serial_intercept> serial_intercept { get; set; }
        public virtual DbSet<serial_rule> serial_rule { get; set; }
        public virtual DbSet<serial_rule_detail> serial_rule_detail { get; set; }
        public virtual DbSet<serial_rule_inv_transfer_type> serial_rule_inv_transfer_type { get; set; }
        public virtual DbSet<serial_rule_receipt_type> serial_rule_receipt_type { get; set; }
        public virtual DbSet<serial_rule_shipping_type> serial_rule_shipping_type { get; set; }
        public virtual DbSet<shelf_life_addition> shelf_life_addition { get; set; }
        public virtual DbSet<shelf_life_rule> shelf_life_rule { get; set; }
        public virtual DbSet<shelf_life_rule_detail> shelf_life_rule_detail { get; set; }
        public virtual DbSet<shelf_life_rule_detail_detail> shelf_life_rule_detail_detail { get; set; }
        public virtual DbSet<shipping_advise_carton> shipping_advise_carton { get; set; }
        public virtual DbSet<shipping_container> shipping_container { get; set; }
        public virtual DbSet<shipping_container_detail> shipping_container_detail { get; set; }
        public virtual DbSet<shipping_container_detail_copy> shipping_container_detail_copy { get; set; }
        public virtual DbSet<shipping_container_fbdetail> shipping_container_fbdetail { get; set; }
        public virtual DbSet<shipping_container_status> shipping_container_status { get; set; }
        public virtual DbSet<shipping_container_type> shipping_container_type { get; set; }
        public virtual DbSet<shipping_detail> shipping_detail { get; set; }
        public virtual DbSet<shipping_detail_cancel_history> shipping_detail_cancel_history { get; set; }
        public virtual DbSet<shipping_detail_history> shipping_detail_history { get; set; }
        public virtual DbSet<shipping_detail_lot> shipping_detail_lot { get; set; }
        public virtual DbSet<shipping_detail_udf> shipping_detail_udf { get; set; }
        public virtual DbSet<shipping_equipment_detail> shipping_equipment_detail { get; set; }
        public virtual DbSet<shipping_intransit> shipping_intransit { get; set; }
        public virtual DbSet<shipping_intransit_detail> shipping_intransit_detail { get; set; }
        public virtual DbSet<shipping_intransit_status> shipping_intransit_status { get; set; }
        public virtual DbSet<shipping_lot_detail_copy> shipping_lot_detail_copy { get; set; }
        public virtual DbSet<shipping_operation> shipping_operation { get; set; }
        /// <summary>
        /// shipping_order is the principal for its details and four one-to-one rows configured in
        /// OnModelCreating. Reading each of those on a loaded order costs one query the first time,
        /// unless the query included it.
        /// </summary>
        public virtual DbSet<shipping_order> shipping_order { get; set; }
        public virtual DbSet<shipping_order_action> shipping_order_action { get; set; }
        public virtual DbSet<shipping_order_detail> shipping_order_detail { get; set; }
        public virtual DbSet<shipping_order_employee> shipping_order_employee { get; set; }
        public virtual DbSet<shipping_packing> shipping_packing { get; set; }
        public virtual DbSet<shipping_packing_detail> shipping_packing_detail { get; set; }
        public virtual DbSet<shipping_packing_detail_list> shipping_packing_detail_list { get; set; }
        public virtual DbSet<shipping_packing_order_list> shipping_packing_order_list { get; set; }
        public virtual DbSet<shipping_pallet_plan> shipping_pallet_plan { get; set; }
        public virtual DbSet<shipping_pick_detail> shipping_pick_detail { get; set; }
        public virtual DbSet<shipping_pick_detail_copy> shipping_pick_detail_copy { get; set; }
        public virtual DbSet<shipping_preallocate_detail> shipping_preallocate_detail { get; set; }
        public virtual DbSet<shipping_print_record> shipping_print_record { get; set; }
        public virtual DbSet<shipping_process> shipping_process { get; set; }
        public virtual DbSet<shipping_process_list> shipping_process_list { get; set; }
        public virtual DbSet<shipping_serial_detail_history> shipping_serial_detail_history { get; set; }
        public virtual DbSet<shipping_sign_detail> shipping_sign_detail { get; set; }
        public virtual DbSet<shipping_sort_detail> shipping_sort_detail { get; set; }
        public virtual DbSet<shipping_status> shipping_status { get; set; }
        public virtual DbSet<shipping_stockup_detail> shipping_stockup_detail { get; set; }
        public virtual DbSet<shipping_stockup_detail_his> shipping_stockup_detail_his { get; set; }
        public virtual DbSet<shipping_trade_partner> shipping_trade_partner { get; set; }
        public virtual DbSet<shipping_transport> shipping_transport { get; set; }
        public virtual DbSet<shipping_udf> shipping_udf { get; set; }
        public virtual DbSet<should_sync_lf_http_detail> should_sync_lf_http_detail { get; set; }
        /// <summary>
        /// sku has four one-to-one dependents keyed on OWNER_ID plus SKU_ID, and the skus alias
        /// returns this same set.
        /// </summary>
        public virtual DbSet<sku> sku { get; set; }
        public virtual DbSet<skuService> skuService { get; set; }
        public virtual DbSet<sku_alias> sku_alias { get; set; }
        public virtual DbSet<sku_barcode> sku_barcode { get; set; }
        public virtual DbSet<sku_barcode_list> sku_barcode_list { get; set; }
        public virtual DbSet<sku_class> sku_class { get; set; }
        public virtual DbSet<sku_class_rule> sku_class_rule { get; set; }
        public virtual DbSet<sku_class_rule_detail> sku_class_rule_detail { get; set; }
        public virtual DbSet<sku_class_rule_detail_detail> sku_class_rule_detail_detail { get; set; }
        public virtual DbSet<sku_container_rule> sku_container_rule { get; set; }
        public virtual DbSet<sku_container_rule_detail> sku_container_rule_detail { get; set; }
        public virtual DbSet<sku_container_rule_order_filter> sku_container_rule_order_filter { get; set; }
        public virtual DbSet<sku_container_rule_sku_filter> sku_container_rule_sku_filter { get; set; }
        public virtual DbSet<sku_extend> sku_extend { get; set; }
        public virtual DbSet<sku_loc> sku_loc { get; set; }
        public virtual DbSet<sku_lpn_setting> sku_lpn_setting { get; set; }
        public virtual DbSet<sku_maintenance> sku_maintenance { get; set; }
        public virtual DbSet<sku_material> sku_material { get; set; }
        public virtual DbSet<sku_material_cost> sku_material_cost { get; set; }
        public virtual DbSet<sku_mutex_rule> sku_mutex_rule { get; set; }
        public virtual DbSet<sku_mutex_rule_detail> sku_mutex_rule_detail { get; set; }
        public virtual DbSet<sku_outbound_analysis> sku_outbound_analysis { get; set; }
        public virtual DbSet<sku_outbound_analysis_detail> sku_outbound_analysis_detail { get; set; }
        public virtual DbSet<sku_outbound_analysis_status> sku_outbound_analysis_status { get; set; }
        public virtual DbSet<sku_pack> sku_pack { get; set; }
        public virtual DbSet<sku_piece_loc_optimize_adj> sku_piece_loc_optimize_adj { get; set; }
        public virtual DbSet<sku_piece_loc_optimize_adj_det> sku_piece_loc_optimize_adj_det { get; set; }
        public virtual DbSet<sku_piece_loc_optimize_adj_sts> sku_piece_loc_optimize_adj_sts { get; set; }
        public virtual DbSet<sku_property_detail> sku_property_detail { get; set; }
        public virtual DbSet<sku_property_relation> sku_property_relation { get; set; }
        public virtual DbSet<sku_putaway> sku_putaway { get; set; }
        public virtual DbSet<sku_qc_category> sku_qc_category { get; set; }
        public virtual DbSet<sku_qc_category_detail> sku_qc_category_detail { get; set; }
        public virtual DbSet<sku_qc_setting> sku_qc_setting { get; set; }
        public virtual DbSet<sku_related_vendor> sku_related_vendor { get; set; }
        public virtual DbSet<sku_replace> sku_replace { get; set; }
        /// <summary>
        /// sku_replenishment is a mapped table in its own right.
        /// replenishment_template.SKU_REPLENISHMENTs holds the same type but is never filled from
        /// this set.
        /// </summary>
        public virtual DbSet<sku_replenishment> sku_replenishment { get; set; }
        public virtual DbSet<sku_replenishment_detail> sku_replenishment_detail { get; set; }
        public virtual DbSet<sku_qc> sku_qc { get; set; }
        public virtual DbSet<sku_rule> sku_rule { get; set; }
        public virtual DbSet<sku_shelf_rule> sku_shelf_rule { get; set; }
        public virtual DbSet<sku_stat> sku_stat { get; set; }
        public virtual DbSet<sku_store> sku_store { get; set; }
        public virtual DbSet<sku_tc_qr> sku_tc_qr { get; set; }
        public virtual DbSet<sku_transport_mode> sku_transport_mode { get; set; }
        public virtual DbSet<sku_udf> sku_udf { get; set; }
        public virtual DbSet<sku_vendor> sku_vendor { get; set; }
        public virtual DbSet<slotting_adj> slotting_adj { get; set; }
        public virtual DbSet<slotting_adj_detail> slotting_adj_detail { get; set; }
        public virtual DbSet<slotting_adj_status> slotting_adj_status { get; set; }
        public virtual DbSet<sorter_rule> sorter_rule { get; set; }
        public virtual DbSet<sorter_rule_detail> sorter_rule_detail { get; set; }
        public virtual DbSet<standard_working_hours> standard_working_hours { get; set; }
        public virtual DbSet<standard_working_hours_detail> standard_working_hours_detail { get; set; }
        public virtual DbSet<stock> stock { get; set; }
        public virtual DbSet<stockup_rule> stockup_rule { get; set; }
        public virtual DbSet<stockup_rule_detail> stockup_rule_detail { get; set; }
        public virtual DbSet<sts_code> sts_code { get; set; }
        public virtual DbSet<supplier> supplier { get; set; }
        public virtual DbSet<supplier_group> supplier_group { get; set; }
        public virtual DbSet<supplier_warehouse> supplier_warehouse { get; set; }
        public virtual DbSet<surcharge> surcharge { get; set; }
        public virtual DbSet<sys_code> sys_code { get; set; }
        public virtual DbSet<sys_code_detail> sys_code_detail { get; set; }
        public virtual DbSet<sys_dic> sys_dic { get; set; }
        public virtual DbSet<sys_profile> sys_profile { get; set; }
        public virtual DbSet<sys_setting> sys_setting { get; set; }
        public virtual DbSet<sys_vas_sku_class> sys_vas_sku_class { get; set; }
        public virtual DbSet<tally_packing_actual_detail> tally_packing_actual_detail { get; set; }
        public virtual DbSet<tally_packing_plan_detail> tally_packing_plan_detail { get; set; }
        public virtual DbSet<tally_rule> tally_rule { get; set; }
        public virtual DbSet<tally_rule_detail> tally_rule_detail { get; set; }
        public virtual DbSet<tally_work_order> tally_work_order { get; set; }
        public virtual DbSet<tally_work_order_detail> tally_work_order_detail { get; set; }
        public virtual DbSet<tally_work_packing_plan> tally_work_packing_plan { get; set; }
        public virtual DbSet<tally_work_status> tally_work_status { get; set; }
        public virtual DbSet<task_assign_rule> task_assign_rule { get; set; }
        public virtual DbSet<task_assign_rule_detail> task_assign_rule_detail { get; set; }
        public virtual DbSet<task_assign_rule_filter> task_assign_rule_filter { get; set; }
        public virtual DbSet<task_assign_rule_set> task_assign_rule_set { get; set; }
        public virtual DbSet<task_assign_rule_set_detail> task_assign_rule_set_detail { get; set; }
        public virtual DbSet<task_container_rule> task_container_rule { get; set; }
        public virtual DbSet<task_detail> task_detail { get; set; }
        public virtual DbSet<task_dispatch_rule> task_dispatch_rule { get; set; }
        public virtual DbSet<task_dispatch_rule_detail> task_dispatch_rule_detail { get; set; }
        public virtual DbSet<task_dispatch_rule_detail_sort> task_dispatch_rule_detail_sort { get; set; }
        public virtual DbSet<task_generate_detail_excute> task_generate_detail_excute { get; set; }
        public virtual DbSet<task_generate_mining> task_generate_mining { get; set; }
        public virtual DbSet<task_generate_rule> task_generate_rule { get; set; }
        public virtual DbSet<task_generate_rule_detail> task_generate_rule_detail { get; set; }
        public virtual DbSet<task_priority> task_priority { get; set; }
        public virtual DbSet<task_scheduler_rule> task_scheduler_rule { get; set; }
        public virtual DbSet<task_scheduler_rule_detail> task_scheduler_rule_detail { get; set; }
        public virtual DbSet<task_scheduler_rule_strategy> task_scheduler_rule_strategy { get; set; }
        public virtual DbSet<task_type> task_type { get; set; }
        public virtual DbSet<temp_redirected_pick_detail> temp_redirected_pick_detail { get; set; }
        public virtual DbSet<temperature_acquisition> temperature_acquisition { get; set; }
        public virtual DbSet<terminal_operate_record> terminal_operate_record { get; set; }
        public virtual DbSet<terminal_operate_statistics> terminal_operate_statistics { get; set; }
        public virtual DbSet<tk_task_sku_info> tk_task_sku_info { get; set; }
        public virtual DbSet<tms_calc_weight_rule> tms_calc_weight_rule { get; set; }
        public virtual DbSet<tt_barcode_ver_scanrecord> tt_barcode_ver_scanrecord { get; set; }
        public virtual DbSet<tt_brinezo_call_message> tt_brinezo_call_message { get; set; }
        public virtual DbSet<tt_brinezo_message_parameter_setting> tt_brinezo_message_parameter_setting { get; set; }
        public virtual DbSet<tt_brinezo_qc_item_result> tt_brinezo_qc_item_result { get; set; }
        public virtual DbSet<tt_brinezo_qc_simple_result> tt_brinezo_qc_simple_result { get; set; }
        public virtual DbSet<tt_calvinix_v_inv_serial> tt_calvinix_v_inv_serial { get; set; }
        public virtual DbSet<tt_calvinix_vinv_lot_loc_lpn_case> tt_calvinix_vinv_lot_loc_lpn_case { get; set; }
        public virtual DbSet<tt_dalbedex_dm_rule> tt_dalbedex_dm_rule { get; set; }
        public virtual DbSet<tt_dalbedex_dm_rule_detail> tt_dalbedex_dm_rule_detail { get; set; }
        public virtual DbSet<tt_dalbedex_quality> tt_dalbedex_quality { get; set; }
        public virtual DbSet<tt_dalbedex_quality_detail> tt_dalbedex_quality_detail { get; set; }
        public virtual DbSet<tt_dorlerix_carrier_config> tt_dorlerix_carrier_config { get; set; }
        public virtual DbSet<tt_dorlerix_carrier_config_line> tt_dorlerix_carrier_config_line { get; set; }
        public virtual DbSet<tt_dorletix_loc_lot_package_number> tt_dorletix_loc_lot_package_number { get; set; }
        public virtual DbSet<tt_dorletix_pack_barcode> tt_dorletix_pack_barcode { get; set; }
        public virtual DbSet<tt_dorletix_shipping_barcode> tt_dorletix_shipping_barcode { get; set; }
        public virtual DbSet<tt_erp_label> tt_erp_label { get; set; }
        public virtual DbSet<tt_lpnew_serial> tt_lpnew_serial { get; set; }
        public virtual DbSet<tt_mivirio_labor_data_statistics> tt_mivirio_labor_data_statistics { get; set; }
        public virtual DbSet<tt_mivirio_work_order> tt_mivirio_work_order { get; set; }
        public virtual DbSet<tt_sony_machining_condition> tt_sony_machining_condition { get; set; }
        public virtual DbSet<tt_teldefen_statement_payment> tt_teldefen_statement_payment { get; set; }
        public virtual DbSet<tt_teldefen_statement_payment_line> tt_teldefen_statement_payment_line { get; set; }
        public virtual DbSet<tt_teldefen_statement_refund> tt_teldefen_statement_refund { get; set; }
        public virtual DbSet<tt_teldefen_statement_refund_line> tt_teldefen_statement_refund_line { get; set; }
        public virtual DbSet<tt_transfer_order> tt_transfer_order { get; set; }
        public virtual DbSet<tt_transfer_order_detail> tt_transfer_order_detail { get; set; }
        public virtual DbSet<tt_valvatra_emergency_lack_material> tt_valvatra_emergency_lack_material { get; set; }
        public virtual DbSet<tt_valvatra_maintenance_order> tt_valvatra_maintenance_order { get; set; }
        public virtual DbSet<tt_valvatra_maintenance_order_detail> tt_valvatra_maintenance_order_detail { get; set; }
        public virtual DbSet<tt_valvatra_maintenance_plan> tt_valvatra_maintenance_plan { get; set; }
        public virtual DbSet<tt_wmszfc_receiving_restriction> tt_wmszfc_receiving_restriction { get; set; }
        public virtual DbSet<udf_print> udf_print { get; set; }
        public virtual DbSet<uom> uom { get; set; }
        public virtual DbSet<uom_sp_pack_std> uom_sp_pack_std { get; set; }
        public virtual DbSet<user_area> user_area { get; set; }
        public virtual DbSet<user_lisense> user_lisense { get; set; }
        public virtual DbSet<user_lisense_detail> user_lisense_detail { get; set; }
        public virtual DbSet<user_operation_setting> user_operation_setting { get; set; }
        public virtual DbSet<user_owner> user_owner { get; set; }
        public virtual DbSet<user_performance_data> user_performance_data { get; set; }
        public virtual DbSet<userlut> userlut { get; set; }
        /// <summary>
        /// From here the v_ and vinv types are mapped to views in OnModelCreating. EF reads them
        /// like tables but never creates them. Because they have no table, SaveChanges refuses to
        /// insert, update or delete them and reports that they are not mapped to a table.
        /// </summary>
        public virtual DbSet<vReceiptDetailLPNList> vReceiptDetailLPNList { get; set; }
        public virtual DbSet<v_TimeFrameData> v_TimeFrameData { get; set; }
        public virtual DbSet<v_abc_analysis_detail> v_abc_analysis_detail { get; set; }
        public virtual DbSet<v_abc_analysis_detail_list> v_abc_analysis_detail_list { get; set; }
        public virtual DbSet<v_abc_execute_analysis> v_abc_execute_analysis { get; set; }
        public virtual DbSet<v_abc_inv_loc_diff_detail> v_abc_inv_loc_diff_detail { get; set; }
        public virtual DbSet<v_area_container_list> v_area_container_list { get; set; }
        public virtual DbSet<v_area_detail_distinct> v_area_detail_distinct { get; set; }
        public virtual DbSet<v_billing_contract_detail> v_billing_contract_detail { get; set; }
        public virtual DbSet<v_billing_rate_detail> v_billing_rate_detail { get; set; }
        public virtual DbSet<v_consumables_history> v_consumables_history { get; set; }
        public virtual DbSet<v_contract_rate_charge> v_contract_rate_charge { get; set; }
        public virtual DbSet<v_contract_rate_charge2> v_contract_rate_charge2 { get; set; }
        public virtual DbSet<v_contract_rate_list> v_contract_rate_list { get; set; }
        public virtual DbSet<v_device_interactive_task> v_device_interactive_task { get; set; }
        public virtual DbSet<v_device_interactive_task_bak> v_device_interactive_task_bak { get; set; }
        public virtual DbSet<v_device_task_resp> v_device_task_resp { get; set; }
        public virtual DbSet<v_empty_location> v_empty_location { get; set; }
        public virtual DbSet<v_equipment_detail> v_equipment_detail { get; set; }
        public virtual DbSet<v_inv_count_detail> v_inv_count_detail { get; set; }
        public virtual DbSet<v_inv_count_detail_by_user> v_inv_count_detail_by_user { get; set; }
        public virtual DbSet<v_inv_count_plan> v_inv_count_plan { get; set; }
        public virtual DbSet<v_inv_hold> v_inv_hold { get; set; }
        public virtual DbSet<v_inv_light_detail> v_inv_light_detail { get; set; }
        public virtual DbSet<v_inv_move_detail> v_inv_move_detail { get; set; }
        public virtual DbSet<v_inv_move_pick_detail> v_inv_move_pick_detail { get; set; }
        public virtual DbSet<v_inv_move_sumsku_list> v_inv_move_sumsku_list { get; set; }
        public virtual DbSet<v_inv_pick_move_detail> v_inv_pick_move_detail { get; set; }
        public virtual DbSet<v_inv_transfer_detail_list> v_inv_transfer_detail_list { get; set; }
        public virtual DbSet<v_load_order_detail_list> v_load_order_detail_list { get; set; }
        public virtual DbSet<v_loc_right_list> v_loc_right_list { get; set; }
        public virtual DbSet<v_location_distinct_area> v_location_distinct_area { get; set; }
        public virtual DbSet<v_lpn_detail> v_lpn_detail { get; set; }
        public virtual DbSet<v_maintenance_detail_list> v_maintenance_detail_list { get; set; }
        public virtual DbSet<v_maintenance_order_list> v_maintenance_order_list { get; set; }
        public virtual DbSet<v_maintenance_tracking_detail> v_maintenance_tracking_detail { get; set; }
        public virtual DbSet<v_maintenance_tracking_info_list> v_maintenance_tracking_info_list { get; set; }
        public virtual DbSet<v_maintenance_tracking_list> v_maintenance_tracking_list { get; set; }
        public virtual DbSet<v_maintenance_tracking_return_list> v_maintenance_tracking_return_list { get; set; }
        public virtual DbSet<v_maintenance_tracking_serial> v_maintenance_tracking_serial { get; set; }
        public virtual DbSet<v_manufacture_required_plan> v_manufacture_required_plan { get; set; }
        public virtual DbSet<v_mivirio_fee_detail> v_mivirio_fee_detail { get; set; }
        public virtual DbSet<v_packing_detail_list> v_packing_detail_list { get; set; }
        public virtual DbSet<v_packing_detail_skuList> v_packing_detail_skuList { get; set; }
        public virtual DbSet<v_praccu_shipping_list> v_praccu_shipping_list { get; set; }
        public virtual DbSet<v_putaway_task_detail> v_putaway_task_detail { get; set; }
        public virtual DbSet<v_receipt_detail> v_receipt_detail { get; set; }
        public virtual DbSet<v_receipt_detail_history> v_receipt_detail_history { get; set; }
        public virtual DbSet<v_receipt_detail_list> v_receipt_detail_list { get; set; }
        public virtual DbSet<v_receipt_detail_lpn> v_receipt_detail_lpn { get; set; }
        public virtual DbSet<v_receipt_detail_sku_list> v_receipt_detail_sku_list { get; set; }
        public virtual DbSet<v_receipt_equipment> v_receipt_equipment { get; set; }
        public virtual DbSet<v_receipt_equipment_list> v_receipt_equipment_list { get; set; }
        public virtual DbSet<v_receipt_list> v_receipt_list { get; set; }
        public virtual DbSet<v_receipt_list_grp_vendor> v_receipt_list_grp_vendor { get; set; }
        public virtual DbSet<v_receipt_outlier_match> v_receipt_outlier_match { get; set; }
        public virtual DbSet<v_receipt_sku_list> v_receipt_sku_list { get; set; }
        public virtual DbSet<v_relay_selection_rule_detail> v_relay_selection_rule_detail { get; set; }
        public virtual DbSet<v_replenishment> v_replenishment { get; set; }
        public virtual DbSet<v_replenishment_by_user> v_replenishment_by_user { get; set; }
        public virtual DbSet<v_replenishment_from> v_replenishment_from { get; set; }
        public virtual DbSet<v_sampling_container> v_sampling_container { get; set; }
        public virtual DbSet<v_sampling_container_detail> v_sampling_container_detail { get; set; }
        public virtual DbSet<v_shipping_contaier_detail_c> v_shipping_contaier_detail_c { get; set; }
        public virtual DbSet<v_shipping_detail_history> v_shipping_detail_history { get; set; }
        public virtual DbSet<v_shipping_detail_list> v_shipping_detail_list { get; set; }
        public virtual DbSet<v_shipping_detail_list_batch_stockup> v_shipping_detail_list_batch_stockup { get; set; }
        public virtual DbSet<v_shipping_detail_list_by_menu> v_shipping_detail_list_by_menu { get; set; }
        public virtual DbSet<v_shipping_equipment_detail> v_shipping_equipment_detail { get; set; }
        public virtual DbSet<v_shipping_equipment_list> v_shipping_equipment_list { get; set; }
        public virtual DbSet<v_shipping_list> v_shipping_list { get; set; }
        public virtual DbSet<v_shipping_packing_detail_list> v_shipping_packing_detail_list { get; set; }
        public virtual DbSet<v_shipping_pick_assign_task> v_shipping_pick_assign_task { get; set; }
        public virtual DbSet<v_shipping_pick_list> v_shipping_pick_list { get; set; }
        public virtual DbSet<v_shipping_pick_list_by_menu> v_shipping_pick_list_by_menu { get; set; }
        public virtual DbSet<v_shipping_pick_list_scd> v_shipping_pick_list_scd { get; set; }
        public virtual DbSet<v_shipping_pick_order> v_shipping_pick_order { get; set; }
        public virtual DbSet<v_shipping_stockup_assign_task> v_shipping_stockup_assign_task { get; set; }
        public virtual DbSet<v_shipping_stockup_detail> v_shipping_stockup_detail { get; set; }
        public virtual DbSet<v_shipping_stockup_detail_info> v_shipping_stockup_detail_info { get; set; }
        public virtual DbSet<v_sku_list> v_sku_list { get; set; }
        public virtual DbSet<v_sku_maintenance> v_sku_maintenance { get; set; }
        public virtual DbSet<v_sku_putaway> v_sku_putaway { get; set; }
        public virtual DbSet<v_sku_replenishment> v_sku_replenishment { get; set; }
        public virtual DbSet<v_slotting_new_sku> v_slotting_new_sku { get; set; }
        public virtual DbSet<v_stock_pick_yzm_detail> v_stock_pick_yzm_detail { get; set; }
        public virtual DbSet<v_stockup_detail_merge> v_stockup_detail_merge { get; set; }
        public virtual DbSet<v_sum_sku_loc_list> v_sum_sku_loc_list { get; set; }
        public virtual DbSet<v_tally_work_order> v_tally_work_order { get; set; }
        public virtual DbSet<v_valvatra_maintenance_detail_list> v_valvatra_maintenance_detail_list { get; set; }
        public virtual DbSet<v_vas_charge_detail_list> v_vas_charge_detail_list { get; set; }
        public virtual DbSet<v_wave_detail_list> v_wave_detail_list { get; set; }
        public virtual DbSet<v_wave_lpn_plan_detail> v_wave_lpn_plan_detail { get; set; }
        public virtual DbSet<v_wave_lpn_plan_detail_merge> v_wave_lpn_plan_detail_merge { get; set; }
        public virtual DbSet<v_wave_pick_task_by_user> v_wave_pick_task_by_user { get; set; }
        public virtual DbSet<v_wave_pick_task_cg> v_wave_pick_task_cg { get; set; }
        public virtual DbSet<v_wave_pick_task_detail_bak> v_wave_pick_task_detail_bak { get; set; }
        public virtual DbSet<v_wave_pick_task_detail_by_user> v_wave_pick_task_detail_by_user { get; set; }
        public virtual DbSet<v_wave_pick_task_detail_list> v_wave_pick_task_detail_list { get; set; }
        public virtual DbSet<v_wave_pick_task_list> v_wave_pick_task_list { get; set; }
        public virtual DbSet<v_wave_stockup_detail> v_wave_stockup_detail { get; set; }
        public virtual DbSet<v_wave_stockup_piece> v_wave_stockup_piece { get; set; }
        public virtual DbSet<v_waveprint_list> v_waveprint_list { get; set; }
        public virtual DbSet<validation_in_rule> validation_in_rule { get; set; }
        public virtual DbSet<validation_in_rule_detail> validation_in_rule_detail { get; set; }
        public virtual DbSet<validation_in_rule_o_filter> validation_in_rule_o_filter { get; set; }
        public virtual DbSet<validation_in_rule_rdh_filter> validation_in_rule_rdh_filter { get; set; }
        public virtual DbSet<validation_in_rule_sku_filter> validation_in_rule_sku_filter { get; set; }
        public virtual DbSet<validation_ot_rule> validation_ot_rule { get; set; }
        public virtual DbSet<validation_ot_rule_detail> validation_ot_rule_detail { get; set; }
        public virtual DbSet<validation_ot_rule_o_filter> validation_ot_rule_o_filter { get; set; }
        public virtual DbSet<validation_ot_rule_sku_filter> validation_ot_rule_sku_filter { get; set; }
        public virtual DbSet<vas_charge> vas_charge { get; set; }
        public virtual DbSet<vas_charge_detail> vas_charge_detail { get; set; }
        public virtual DbSet<vas_charge_status> vas_charge_status { get; set; }
        public virtual DbSet<vas_class_type> vas_class_type { get; set; }
        public virtual DbSet<vas_finish_detail> vas_finish_detail { get; set; }
        public virtual DbSet<vas_order> vas_order { get; set; }
        public virtual DbSet<vas_order_detail> vas_order_detail { get; set; }
        public virtual DbSet<vas_pick_detail> vas_pick_detail { get; set; }
        public virtual DbSet<vas_pick_work> vas_pick_work { get; set; }
        public virtual DbSet<vas_putaway_detail> vas_putaway_detail { get; set; }
        public virtual DbSet<vas_status> vas_status { get; set; }
        public virtual DbSet<vehicle> vehicle { get; set; }
        public virtual DbSet<vendor> vendor { get; set; }
        public virtual DbSet<vinv_grpcardorloc> vinv_grpcardorloc { get; set; }
        public virtual DbSet<vinv_grpcardorloc_detail> vinv_grpcardorloc_detail { get; set; }
        public virtual DbSet<vinv_key_lot> vinv_key_lot { get; set; }
        public virtual DbSet<vinv_lot> vinv_lot { get; set; }
        public virtual DbSet<vinv_lot_loc_lpn> vinv_lot_loc_lpn { get; set; }
        public virtual DbSet<vinv_lot_loc_lpn_case> vinv_lot_loc_lpn_case { get; set; }
        public virtual DbSet<vinv_sku> vinv_sku { get; set; }
        public virtual DbSet<vinv_sku_loc> vinv_sku_loc { get; set; }
        public virtual DbSet<vinv_sku_loc_lpn_case> vinv_sku_loc_lpn_case { get; set; }
        public virtual DbSet<vinv_sku_loc_propertygroup> vinv_sku_loc_propertygroup { get; set; }
        public virtual DbSet<vinv_sku_query> vinv_sku_query { get; set; }
        public virtual DbSet<vinv_sku_query_hold> vinv_sku_query_hold { get; set; }
        public virtual DbSet<vinventory> vinventory { get; set; }
        public virtual DbSet<vinventory_location> vinventory_location { get; set; }
        public virtual DbSet<vinventory_lot> vinventory_lot { get; set; }
        public virtual DbSet<vinventory_std> vinventory_std { get; set; }
        public virtual DbSet<vinventory_udf_adj> vinventory_udf_adj { get; set; }
        public virtual DbSet<vinventory_udf_hold> vinventory_udf_hold { get; set; }
        public virtual DbSet<vinventory_udf_move> vinventory_udf_move { get; set; }
        public virtual DbSet<vinventory_udf_otransfer> vinventory_udf_otransfer { get; set; }
        public virtual DbSet<vinventory_udf_shipping> vinventory_udf_shipping { get; set; }
        public virtual DbSet<vinventory_udf_transfer> vinventory_udf_transfer { get; set; }
        public virtual DbSet<vowner> vowner { get; set; }
        public virtual DbSet<vreplacement_sku_detail> vreplacement_sku_detail { get; set; }
        public virtual DbSet<vscr_sku_filter_list> vscr_sku_filter_list { get; set; }
        public virtual DbSet<vw_shipping_order_detail_qty_sum> vw_shipping_order_detail_qty_sum { get; set; }
        public virtual DbSet<wEntryResponse> wEntryResponse { get; set; }
        public virtual DbSet<wave> wave { get; set; }
        public virtual DbSet<wave_author> wave_author { get; set; }
        public virtual DbSet<wave_detail> wave_detail { get; set; }
        public virtual DbSet<wave_detail_recall_record> wave_detail_recall_record { get; set; }
        /// <summary>
        /// wave_log, like replenishment_log and operation_error_log, is given a generated long ID
        /// in OnModelCreating. New rows leave ID unset and read it back after saving.
        /// </summary>
        public virtual DbSet<wave_log> wave_log { get; set; }
        public virtual DbSet<wave_lpn_plan_detail> wave_lpn_plan_detail { get; set; }
        public virtual DbSet<wave_pallet_estimation> wave_pallet_estimation { get; set; }
        public virtual DbSet<wave_pick_task> wave_pick_task { get; set; }
        public virtual DbSet<wave_pick_task_bak> wave_pick_task_bak { get; set; }
        public virtual DbSet<wave_pick_task_customer_loc_cg> wave_pick_task_customer_loc_cg { get; set; }
        public virtual DbSet<wave_pick_task_customer_split> wave_pick_task_customer_split { get; set; }
        public virtual DbSet<wave_pick_task_detail> wave_pick_task_detail { get; set; }
        public virtual DbSet<wave_status> wave_status { get; set; }
        public virtual DbSet<wave_stockup_detail> wave_stockup_detail { get; set; }
        public virtual DbSet<wave_stockup_lpn_sampled_dtl> wave_stockup_lpn_sampled_dtl { get; set; }
        public virtual DbSet<wave_template> wave_template { get; set; }
        public virtual DbSet<wave_template_criteria_detail> wave_template_criteria_detail { get; set; }
        public virtual DbSet<wave_template_customer_filter> wave_template_customer_filter { get; set; }
        public virtual DbSet<wave_template_location_filter> wave_template_location_filter { get; set; }
        public virtual DbSet<wave_template_order_filter> wave_template_order_filter { get; set; }
        public virtual DbSet<wave_template_rotation> wave_template_rotation { get; set; }
        public virtual DbSet<wave_template_sku_filter> wave_template_sku_filter { get; set; }
        public virtual DbSet<wave_vas_flow_trans> wave_vas_flow_trans { get; set; }
        public virtual DbSet<wh_config> wh_config { get; set; }
        public virtual DbSet<wh_kpi_assessment_result> wh_kpi_assessment_result { get; set; }
        public virtual DbSet<wh_kpi_calc_field> wh_kpi_calc_field { get; set; }
        public virtual DbSet<wh_kpi_rule> wh_kpi_rule { get; set; }
        public virtual DbSet<wh_kpi_rule_deduct_point> wh_kpi_rule_deduct_point { get; set; }
        public virtual DbSet<wh_kpi_rule_time_effectiveness> wh_kpi_rule_time_effectiveness { get; set; }
        public virtual DbSet<wm_location> wm_location { get; set; }
        public virtual DbSet<wm_profilelut> wm_profilelut { get; set; }
        public virtual DbSet<wm_standard_lut> wm_standard_lut { get; set; }
        public virtual DbSet<wm_statelut> wm_statelut { get; set; }
        public virtual DbSet<wm_sys_operator> wm_sys_operator { get; set; }
        public virtual DbSet<wm_userlut> wm_userlut { get; set; }
        public virtual DbSet<wmsEfContext> wmsEfContext { get; set; }
        public virtual DbSet<work_duty> work_duty { get; set; }
        public virtual DbSet<work_group> work_group { get; set; }
        public virtual DbSet<work_shift> work_shift { get; set; }
        public virtual DbSet<workqueue> workqueue { get; set; }
        public virtual DbSet<workstation_assignment_rule> workstation_assignment_rule { get; set; }
        public virtual DbSet<workstation_assignment_rule_detail> workstation_assignment_rule_detail { get; set; }
        public virtual DbSet<workstation_assignment_rule_sort> workstation_assignment_rule_sort { get; set; }
        public virtual DbSet<zone> zone { get; set; }
        public virtual DbSet<zone_shp_align> zone_shp_align { get; set; }
        /// <summary>
        /// Full names are used because these types live in a namespace this file does not import.
        /// Both are configured explicitly near the end of OnModelCreating.
        /// </summary>
        public virtual DbSet<SCM.WMS7.MySql.Model.Models.inv_transfer_batch> inv_transfer_batch { get; set; }
        public virtual DbSet<SCM.WMS7.MySql.Model.Models.vinv_transfer_pick_detail_list> vinv_transfer_pick_detail_list { get; set; }
        /// <summary>
        /// These types also come from another namespace and are written with full names.
        /// OnModelCreating has no explicit configuration for them.
        /// </summary>
        public virtual DbSet<FENLARIA.WMS7.Model.Models.tt_soltetor_quality> tt_soltetor_quality { get; set; }
        public virtual DbSet<FENLARIA.WMS7.Model.Models.tt_soltetor_quality_detail> tt_soltetor_quality_detail { get; set; }

        /// <summary>The table validation_in_rule_o_filter (the name some callers use).</summary>
        public DbSet<validation_in_rule_o_filter> validation_in_rule_order_filter => Set<validation_in_rule_o_filter>();

        /// <summary>The table validation_ot_rule_o_filter (the name some callers use).</summary>
        public DbSet<validation_ot_rule_o_filter> validation_ot_rule_order_filter => Set<validation_ot_rule_o_filter>();

        /// <summary>The table carrier (the name some callers use).</summary>
        public DbSet<carrier> carriers => Set<carrier>();

        /// <summary>The table customer (the name some callers use).</summary>
        public DbSet<customer> customers => Set<customer>();

        /// <summary>The table location (the name some callers use).</summary>
        public DbSet<location> locations => Set<location>();

        /// <summary>The table lpn (the name some callers use).</summary>
        public DbSet<lpn> lpns => Set<lpn>();

        /// <summary>The table owner (the name some callers use).</summary>
        public DbSet<owner> owners => Set<owner>();

        /// <summary>The table pack (the name some callers use).</summary>
        public DbSet<pack> packs => Set<pack>();

        /// <summary>The table receipt (the name some callers use).</summary>
        public DbSet<receipt> receipts => Set<receipt>();

        /// <summary>The table sku (the name some callers use).</summary>
        public DbSet<sku> skus => Set<sku>();

        /// <summary>The table uom (the name some callers use).</summary>
        public DbSet<uom> uoms => Set<uom>();

        /// <summary>The table vendor (the name some callers use).</summary>
        public DbSet<vendor> vendors => Set<vendor>();

        /// <summary>The table zone (the name some callers use).</summary>
        public DbSet<zone> zones => Set<zone>();

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // The base DbContext adds nothing to the model, and EF's conventions, including
            // attributes such as [Table] and [PrimaryKey], are applied before this method runs.
            // The calls below therefore come after them and override them where they differ.
            base.OnModelCreating(modelBuilder);
            // ToView maps the type to a database view of that name. Queries select from it and
            // migrations do not create it. Because no ToTable is given, these entities can be read
            // but not saved.
            modelBuilder.Entity<vReceiptDetailLPNList>().ToView("vReceiptDetailLPNList");
            modelBuilder.Entity<v_TimeFrameData>().ToView("v_TimeFrameData");
            modelBuilder.Entity<v_abc_analysis_detail>().ToView("v_abc_analysis_detail");
            modelBuilder.Entity<v_abc_analysis_detail_list>().ToView("v_abc_analysis_detail_list");
            modelBuilder.Entity<v_abc_execute_analysis>().ToView("v_abc_execute_analysis");
            modelBuilder.Entity<v_abc_inv_loc_diff_detail>().ToView("v_abc_inv_loc_diff_detail");
            modelBuilder.Entity<v_area_container_list>().ToView("v_area_container_list");
            modelBuilder.Entity<v_area_detail_distinct>().ToView("v_area_detail_distinct");
            modelBuilder.Entity<v_billing_contract_detail>().ToView("v_billing_contract_detail");
            modelBuilder.Entity<v_billing_rate_detail>().ToView("v_billing_rate_detail");
            modelBuilder.Entity<v_consumables_history>().ToView("v_consumables_history");
            modelBuilder.Entity<v_contract_rate_charge>().ToView("v_contract_rate_charge");
            modelBuilder.Entity<v_contract_rate_charge2>().ToView("v_contract_rate_charge2");
            modelBuilder.Entity<v_contract_rate_list>().ToView("v_contract_rate_list");
            modelBuilder.Entity<v_device_interactive_task>().ToView("v_device_interactive_task");
            modelBuilder.Entity<v_device_interactive_task_bak>().ToView("v_device_interactive_task_bak");
            modelBuilder.Entity<v_device_task_resp>().ToView("v_device_task_resp");
            modelBuilder.Entity<v_empty_location>().ToView("v_empty_location");
            modelBuilder.Entity<v_equipment_detail>().ToView("v_equipment_detail");
            // A view type's key still decides tracking. If a view returns two rows with the same
            // key values, a tracking query folds them into one entity instance, so AsNoTracking is
            // needed to see both.
            modelBuilder.Entity<v_inv_count_detail>().ToView("v_inv_count_detail");
            modelBuilder.Entity<v_inv_count_detail_by_user>().ToView("v_inv_count_detail_by_user");
            modelBuilder.Entity<v_inv_count_plan>().ToView("v_inv_count_plan");
            modelBuilder.Entity<v_inv_hold>().ToView("v_inv_hold");
            modelBuilder.Entity<v_inv_light_detail>().ToView("v_inv_light_detail");
            modelBuilder.Entity<v_inv_move_detail>().ToView("v_inv_move_detail");
            modelBuilder.Entity<v_inv_move_pick_detail>().ToView("v_inv_move_pick_detail");
            modelBuilder.Entity<v_inv_move_sumsku_list>().ToView("v_inv_move_sumsku_list");
            modelBuilder.Entity<v_inv_pick_move_detail>().ToView("v_inv_pick_move_detail");
            modelBuilder.Entity<v_inv_transfer_detail_list>().ToView("v_inv_transfer_detail_list");
            modelBuilder.Entity<v_load_order_detail_list>().ToView("v_load_order_detail_list");
            modelBuilder.Entity<v_loc_right_list>().ToView("v_loc_right_list");
            modelBuilder.Entity<v_location_distinct_area>().ToView("v_location_distinct_area");
            modelBuilder.Entity<v_lpn_detail>().ToView("v_lpn_detail");
            modelBuilder.Entity<v_maintenance_detail_list>().ToView("v_maintenance_detail_list");
            modelBuilder.Entity<v_maintenance_order_list>().ToView("v_maintenance_order_list");
            modelBuilder.Entity<v_maintenance_tracking_detail>().ToView("v_maintenance_tracking_detail");
            modelBuilder.Entity<v_maintenance_tracking_info_list>().ToView("v_maintenance_tracking_info_list");
            modelBuilder.Entity<v_maintenance_tracking_list>().ToView("v_maintenance_tracking_list");
            modelBuilder.Entity<v_maintenance_tracking_return_list>().ToView("v_maintenance_tracking_return_list");
            modelBuilder.Entity<v_maintenance_tracking_serial>().ToView("v_maintenance_tracking_serial");
            modelBuilder.Entity<v_manufacture_required_plan>().ToView("v_manufacture_required_plan");
            modelBuilder.Entity<v_mivirio_fee_detail>().ToView("v_mivirio_fee_detail");
            modelBuilder.Entity<v_packing_detail_list>().ToView("v_packing_detail_list");
            modelBuilder.Entity<v_packing_detail_skuList>().ToView("v_packing_detail_skuList");
            modelBuilder.Entity<v_praccu_shipping_list>().ToView("v_praccu_shipping_list");
            modelBuilder.Entity<v_putaway_task_detail>().ToView("v_putaway_task_detail");
            modelBuilder.Entity<v_receipt_detail>().ToView("v_receipt_detail");
            modelBuilder.Entity<v_receipt_detail_history>().ToView("v_receipt_detail_history");
            modelBuilder.Entity<v_receipt_detail_list>().ToView("v_receipt_detail_list");
            modelBuilder.Entity<v_receipt_detail_lpn>().ToView("v_receipt_detail_lpn");
            modelBuilder.Entity<v_receipt_detail_sku_list>().ToView("v_receipt_detail_sku_list");
            modelBuilder.Entity<v_receipt_equipment>().ToView("v_receipt_equipment");
            modelBuilder.Entity<v_receipt_equipment_list>().ToView("v_receipt_equipment_list");
            modelBuilder.Entity<v_receipt_list>().ToView("v_receipt_list");
            modelBuilder.Entity<v_receipt_list_grp_vendor>().ToView("v_receipt_list_grp_vendor");
            modelBuilder.Entity<v_receipt_outlier_match>().ToView("v_receipt_outlier_match");
            modelBuilder.Entity<v_receipt_sku_list>().ToView("v_receipt_sku_list");
            modelBuilder.Entity<v_relay_selection_rule_detail>().ToView("v_relay_selection_rule_detail");
            // View rows with a key are tracked like table rows. Two reads of the same key in one
            // context return the same instance, holding the values of the first read, unless the
            // second query uses AsNoTracking.
            modelBuilder.Entity<v_replenishment>().ToView("v_replenishment");
            modelBuilder.Entity<v_replenishment_by_user>().ToView("v_replenishment_by_user");
            modelBuilder.Entity<v_replenishment_from>().ToView("v_replenishment_from");
            modelBuilder.Entity<v_sampling_container>().ToView("v_sampling_container");
            modelBuilder.Entity<v_sampling_container_detail>().ToView("v_sampling_container_detail");
            modelBuilder.Entity<v_shipping_contaier_detail_c>().ToView("v_shipping_contaier_detail_c");
            modelBuilder.Entity<v_shipping_detail_history>().ToView("v_shipping_detail_history");
            modelBuilder.Entity<v_shipping_detail_list>().ToView("v_shipping_detail_list");
            modelBuilder.Entity<v_shipping_detail_list_batch_stockup>().ToView("v_shipping_detail_list_batch_stockup");
            modelBuilder.Entity<v_shipping_detail_list_by_menu>().ToView("v_shipping_detail_list_by_menu");
            modelBuilder.Entity<v_shipping_equipment_detail>().ToView("v_shipping_equipment_detail");
            modelBuilder.Entity<v_shipping_equipment_list>().ToView("v_shipping_equipment_list");
            modelBuilder.Entity<v_shipping_list>().ToView("v_shipping_list");
            modelBuilder.Entity<v_shipping_packing_detail_list>().ToView("v_shipping_packing_detail_list");
            modelBuilder.Entity<v_shipping_pick_assign_task>().ToView("v_shipping_pick_assign_task");
            modelBuilder.Entity<v_shipping_pick_list>().ToView("v_shipping_pick_list");
            modelBuilder.Entity<v_shipping_pick_list_by_menu>().ToView("v_shipping_pick_list_by_menu");
            modelBuilder.Entity<v_shipping_pick_list_scd>().ToView("v_shipping_pick_list_scd");
            modelBuilder.Entity<v_shipping_pick_order>().ToView("v_shipping_pick_order");
            modelBuilder.Entity<v_shipping_stockup_assign_task>().ToView("v_shipping_stockup_assign_task");
            modelBuilder.Entity<v_shipping_stockup_detail>().ToView("v_shipping_stockup_detail");
            modelBuilder.Entity<v_shipping_stockup_detail_info>().ToView("v_shipping_stockup_detail_info");
            // A LINQ filter on one of these sets becomes a WHERE over the view in the same
            // statement, so the view's own SQL runs on every query.
            modelBuilder.Entity<v_sku_list>().ToView("v_sku_list");
            modelBuilder.Entity<v_sku_maintenance>().ToView("v_sku_maintenance");
            modelBuilder.Entity<v_sku_putaway>().ToView("v_sku_putaway");
            modelBuilder.Entity<v_sku_replenishment>().ToView("v_sku_replenishment");
            modelBuilder.Entity<v_slotting_new_sku>().ToView("v_slotting_new_sku");
            modelBuilder.Entity<v_stock_pick_yzm_detail>().ToView("v_stock_pick_yzm_detail");
            modelBuilder.Entity<v_stockup_detail_merge>().ToView("v_stockup_detail_merge");
            modelBuilder.Entity<v_sum_sku_loc_list>().ToView("v_sum_sku_loc_list");
            modelBuilder.Entity<v_tally_work_order>().ToView("v_tally_work_order");
            modelBuilder.Entity<v_valvatra_maintenance_detail_list>().ToView("v_valvatra_maintenance_detail_list");
            modelBuilder.Entity<v_vas_charge_detail_list>().ToView("v_vas_charge_detail_list");
            modelBuilder.Entity<v_wave_detail_list>().ToView("v_wave_detail_list");
            modelBuilder.Entity<v_wave_lpn_plan_detail>().ToView("v_wave_lpn_plan_detail");
            modelBuilder.Entity<v_wave_lpn_plan_detail_merge>().ToView("v_wave_lpn_plan_detail_merge");
            modelBuilder.Entity<v_wave_pick_task_by_user>().ToView("v_wave_pick_task_by_user");
            modelBuilder.Entity<v_wave_pick_task_cg>().ToView("v_wave_pick_task_cg");
            modelBuilder.Entity<v_wave_pick_task_detail_bak>().ToView("v_wave_pick_task_detail_bak");
            modelBuilder.Entity<v_wave_pick_task_detail_by_user>().ToView("v_wave_pick_task_detail_by_user");
            modelBuilder.Entity<v_wave_pick_task_detail_list>().ToView("v_wave_pick_task_detail_list");
            modelBuilder.Entity<v_wave_pick_task_list>().ToView("v_wave_pick_task_list");
            modelBuilder.Entity<v_wave_stockup_detail>().ToView("v_wave_stockup_detail");
            modelBuilder.Entity<v_wave_stockup_piece>().ToView("v_wave_stockup_piece");
            modelBuilder.Entity<v_waveprint_list>().ToView("v_waveprint_list");
            // The vinv and vinventory types follow the same pattern and are read only through
            // queries. Their rows reflect the view's SQL at query time, so a change saved to the
            // underlying tables shows up on the next query but not in entities already tracked.
            modelBuilder.Entity<vinv_grpcardorloc>().ToView("vinv_grpcardorloc");
            modelBuilder.Entity<vinv_grpcardorloc_detail>().ToView("vinv_grpcardorloc_detail");
            modelBuilder.Entity<vinv_key_lot>().ToView("vinv_key_lot");
            modelBuilder.Entity<vinv_lot>().ToView("vinv_lot");
            modelBuilder.Entity<vinv_lot_loc_lpn>().ToView("vinv_lot_loc_lpn");
            modelBuilder.Entity<vinv_lot_loc_lpn_case>().ToView("vinv_lot_loc_lpn_case");
            modelBuilder.Entity<vinv_sku>().ToView("vinv_sku");
            modelBuilder.Entity<vinv_sku_loc>().ToView("vinv_sku_loc");
            modelBuilder.Entity<vinv_sku_loc_lpn_case>().ToView("vinv_sku_loc_lpn_case");
            modelBuilder.Entity<vinv_sku_loc_propertygroup>().ToView("vinv_sku_loc_propertygroup");
            modelBuilder.Entity<vinv_sku_query>().ToView("vinv_sku_query");
            modelBuilder.Entity<vinv_sku_query_hold>().ToView("vinv_sku_query_hold");
            modelBuilder.Entity<vinventory>().ToView("vinventory");
            modelBuilder.Entity<vinventory_location>().ToView("vinventory_location");
            modelBuilder.Entity<vinventory_lot>().ToView("vinventory_lot");
            modelBuilder.Entity<vinventory_std>().ToView("vinventory_std");
            modelBuilder.Entity<vinventory_udf_adj>().ToView("vinventory_udf_adj");
            modelBuilder.Entity<vinventory_udf_hold>().ToView("vinventory_udf_hold");
            modelBuilder.Entity<vinventory_udf_move>().ToView("vinventory_udf_move");
            modelBuilder.Entity<vinventory_udf_otransfer>().ToView("vinventory_udf_otransfer");
            modelBuilder.Entity<vinventory_udf_shipping>().ToView("vinventory_udf_shipping");
            modelBuilder.Entity<vinventory_udf_transfer>().ToView("vinventory_udf_transfer");
            // vowner is a view beside the owner table, but the two are separate entity types. An
            // owner loaded through one is never the same tracked object as the matching row read
            // through the other.
            modelBuilder.Entity<vowner>().ToView("vowner");
            modelBuilder.Entity<vreplacement_sku_detail>().ToView("vreplacement_sku_detail");
            modelBuilder.Entity<vscr_sku_filter_list>().ToView("vscr_sku_filter_list");
            modelBuilder.Entity<vw_shipping_order_detail_qty_sum>().ToView("vw_shipping_order_detail_qty_sum");
            // These are relationships the attributes cannot express, given by column name. A bom
            // owns its bom_detail rows through BOM_ID on both sides, and WithOne() with no
            // argument means bom_detail has no navigation back. If BOM_ID is not bom's primary
            // key, naming it as principal key makes EF add an alternate key on it, and a tracked
            // bom may then never change its BOM_ID.
            modelBuilder.Entity<bom>().HasMany(x => x.bom_detail).WithOne().HasForeignKey("BOM_ID").HasPrincipalKey("BOM_ID");
            // barcode_rule has the same shape. Under lazy-loading proxies, every navigation named
            // in these calls must be a virtual property, or building the model throws at the
            // context's first use.
            modelBuilder.Entity<barcode_rule>().HasMany(x => x.barcode_rule_detail).WithOne().HasForeignKey("BARCODE_RULE_ID").HasPrincipalKey("BARCODE_RULE_ID");
            // The key has two parts: IMPORT_SETTING_ID and IMPORT_TEMPLATE_ID pair by position
            // with the principal's two columns. WithOne(x => x.import_setting) names the inverse
            // navigation, so when both ends are tracked EF keeps the detail's import_setting and
            // the setting's collection in step.
            modelBuilder.Entity<import_setting>().HasMany(x => x.import_setting_detail).WithOne(x => x.import_setting).HasForeignKey("IMPORT_SETTING_ID", "IMPORT_TEMPLATE_ID").HasPrincipalKey("IMPORT_SETTING_ID", "IMPORT_TEMPLATE_ID");
            // In a one-to-one, the generic arguments say which side holds the key: lot_attribute
            // carries LOT and depends on inv_lot. EF treats a one-to-one foreign key as unique, so
            // at most one lot_attribute per LOT can be related.
            modelBuilder.Entity<inv_lot>().HasOne(x => x.lot_attribute).WithOne().HasForeignKey<lot_attribute>("LOT").HasPrincipalKey<inv_lot>("LOT");
            // This is a chain of two levels. inv_otransfer reaches its details by OTRANSFER_ID,
            // and each detail reaches its opick rows by OTRANSFER_ID plus LINE_ID, so each opick
            // row belongs to exactly one line of one transfer.
            modelBuilder.Entity<inv_otransfer>().HasMany(x => x.inv_otransfer_detail).WithOne().HasForeignKey("OTRANSFER_ID").HasPrincipalKey("OTRANSFER_ID");
            modelBuilder.Entity<inv_otransfer_detail>().HasMany(x => x.inv_otransfer_opick_detail).WithOne().HasForeignKey("OTRANSFER_ID", "LINE_ID").HasPrincipalKey("OTRANSFER_ID", "LINE_ID");
            // location, not loc, owns inv_lot_loc_lpn_case rows by LOC. With proxies, the first
            // read of this collection on a loaded location queries every case at that LOC, and
            // later reads use the loaded list.
            modelBuilder.Entity<location>().HasMany(x => x.inv_lot_loc_lpn_case).WithOne().HasForeignKey("LOC").HasPrincipalKey("LOC");
            // Two collections hang off one owner_rp_setting through the same ORPS_GUID, one for
            // each child table. Each collection loads, or is included, on its own.
            modelBuilder.Entity<owner_rp_setting>().HasMany(x => x.owner_rp_setting_filters).WithOne().HasForeignKey("ORPS_GUID").HasPrincipalKey("ORPS_GUID");
            modelBuilder.Entity<owner_rp_setting>().HasMany(x => x.owner_rp_setting_lists).WithOne().HasForeignKey("ORPS_GUID").HasPrincipalKey("ORPS_GUID");
            // pack_detail rows follow their pack by PACK_ID. The packs alias reaches the same set,
            // so queries through it see this relationship too.
            modelBuilder.Entity<pack>().HasMany(x => x.pack_detail).WithOne().HasForeignKey("PACK_ID").HasPrincipalKey("PACK_ID");
            modelBuilder.Entity<putaway_detail>().HasMany(x => x.putaway_task_detail).WithOne().HasForeignKey("RECEIPT_ID", "PT_LINE_ID").HasPrincipalKey("RECEIPT_ID", "LINE_ID");
            // This relationship is configured from the dependent side. Each detail points to one
            // putaway_rule, and WithMany() with no argument records that the rule has no
            // collection of details.
            modelBuilder.Entity<putaway_rule_detail>().HasOne(x => x.putaway_rule).WithMany().HasForeignKey("PUTAWAY_RULE_ID").HasPrincipalKey("PUTAWAY_RULE_ID");
            // The same rule also owns putaway_rule_paras_detail rows through PUTAWAY_RULE_ID. This
            // relationship and the one above are separate relationships over the same column.
            modelBuilder.Entity<putaway_rule>().HasMany(x => x.putaway_rule_paras_detail).WithOne().HasForeignKey("PUTAWAY_RULE_ID").HasPrincipalKey("PUTAWAY_RULE_ID");
            // History rows reach their qc_detail through QC_ID and QC_LINE_ID, matched by position
            // to QC_ID and LINE_ID, in the same way as the putaway task details.
            modelBuilder.Entity<qc_detail_history>().HasOne(x => x.qc_detail).WithMany().HasForeignKey("QC_ID", "QC_LINE_ID").HasPrincipalKey("QC_ID", "LINE_ID");
            modelBuilder.Entity<putaway_rule_detail>().HasMany(x => x.putaway_rule_order_filter).WithOne().HasForeignKey("PUTAWAY_RULE_ID", "LINE_ID").HasPrincipalKey("PUTAWAY_RULE_ID", "LINE_ID");
            modelBuilder.Entity<putaway_rule_detail>().HasMany(x => x.putaway_rule_receiving_filter).WithOne().HasForeignKey("PUTAWAY_RULE_ID", "LINE_ID").HasPrincipalKey("PUTAWAY_RULE_ID", "LINE_ID");
            modelBuilder.Entity<putaway_rule_detail>().HasMany(x => x.putaway_rule_sku_filter).WithOne().HasForeignKey("PUTAWAY_RULE_ID", "LINE_ID").HasPrincipalKey("PUTAWAY_RULE_ID", "LINE_ID");
            // This goes from pick detail to move detail by MOVE_ID and LINE_ID, named the same on
            // both sides. Many pick details may point at one move line.
            modelBuilder.Entity<inv_move_pick_detail>().HasOne(x => x.inv_move_detail).WithMany().HasForeignKey("MOVE_ID", "LINE_ID").HasPrincipalKey("MOVE_ID", "LINE_ID");
            // Many receipts share one owner by OWNER_ID, and the owner side has no collection
            // here. With proxies, the first read of receipt.owner on a loaded receipt can issue a
            // query for it.
            modelBuilder.Entity<receipt>().HasOne(x => x.owner).WithMany().HasForeignKey("OWNER_ID").HasPrincipalKey("OWNER_ID");
            // These are one-to-ones from receipt to its arrival, process, trade partner, transport
            // and udf, and each dependent holds RECEIPT_ID. The generic HasForeignKey and
            // HasPrincipalKey arguments say which side depends; swapping them would make receipt
            // depend on its arrival.
            modelBuilder.Entity<receipt>().HasOne(x => x.receipt_arrival).WithOne().HasForeignKey<receipt_arrival>("RECEIPT_ID").HasPrincipalKey<receipt>("RECEIPT_ID");
            // This is the only receipt relationship with a navigation both ways, since
            // receipt_detail.receipt points back. When a new detail is added to a tracked
            // receipt's receipt_detail collection, EF sets the detail's RECEIPT_ID from the
            // receipt when it detects changes.
            modelBuilder.Entity<receipt>().HasMany(x => x.receipt_detail).WithOne(x => x.receipt).HasForeignKey("RECEIPT_ID").HasPrincipalKey("RECEIPT_ID");
            modelBuilder.Entity<receipt>().HasOne(x => x.receipt_process).WithOne().HasForeignKey<receipt_process>("RECEIPT_ID").HasPrincipalKey<receipt>("RECEIPT_ID");
            modelBuilder.Entity<receipt>().HasOne(x => x.receipt_trade_partner).WithOne().HasForeignKey<receipt_trade_partner>("RECEIPT_ID").HasPrincipalKey<receipt>("RECEIPT_ID");
            modelBuilder.Entity<receipt>().HasOne(x => x.receipt_transport).WithOne().HasForeignKey<receipt_transport>("RECEIPT_ID").HasPrincipalKey<receipt>("RECEIPT_ID");
            // Each of these one-to-ones loads with its own query on first read, so reading the
            // arrival, process, transport and udf of one receipt costs four queries unless they
            // were included.
            modelBuilder.Entity<receipt>().HasOne(x => x.receipt_udf).WithOne().HasForeignKey<receipt_udf>("RECEIPT_ID").HasPrincipalKey<receipt>("RECEIPT_ID");
            // History rows are keyed by RECEIPT_ID and LINE_ID, with navigations on both ends, so
            // a history row knows its detail and the detail knows its history list.
            modelBuilder.Entity<receipt_detail>().HasMany(x => x.receipt_detail_history).WithOne(x => x.receipt_detail).HasForeignKey("RECEIPT_ID", "LINE_ID").HasPrincipalKey("RECEIPT_ID", "LINE_ID");
            // shipping_order owns its details by SHIPPING_ORDER_ID, and the detail has no
            // navigation back.
            modelBuilder.Entity<shipping_order>().HasMany(x => x.shipping_order_detail).WithOne().HasForeignKey("SHIPPING_ORDER_ID").HasPrincipalKey("SHIPPING_ORDER_ID");
            // The column names differ here: shipping_process holds the order id in ORDER_ID,
            // matched to the order's SHIPPING_ORDER_ID. The other one-to-ones below use
            // SHIPPING_ORDER_ID on both sides.
            modelBuilder.Entity<shipping_order>().HasOne(x => x.shipping_process).WithOne().HasForeignKey<shipping_process>("ORDER_ID").HasPrincipalKey<shipping_order>("SHIPPING_ORDER_ID");
            modelBuilder.Entity<shipping_order>().HasOne(x => x.shipping_trade_partner).WithOne().HasForeignKey<shipping_trade_partner>("SHIPPING_ORDER_ID").HasPrincipalKey<shipping_order>("SHIPPING_ORDER_ID");
            modelBuilder.Entity<shipping_order>().HasOne(x => x.shipping_transport).WithOne().HasForeignKey<shipping_transport>("SHIPPING_ORDER_ID").HasPrincipalKey<shipping_order>("SHIPPING_ORDER_ID");
            modelBuilder.Entity<shipping_order>().HasOne(x => x.shipping_udf).WithOne().HasForeignKey<shipping_udf>("SHIPPING_ORDER_ID").HasPrincipalKey<shipping_order>("SHIPPING_ORDER_ID");
            modelBuilder.Entity<shipping_order_detail>().HasOne(x => x.shipping_detail_lot).WithOne().HasForeignKey<shipping_detail_lot>("SHIPPING_ORDER_ID", "LINE_ID").HasPrincipalKey<shipping_order_detail>("SHIPPING_ORDER_ID", "LINE_ID");
            modelBuilder.Entity<shipping_order_detail>().HasOne(x => x.shipping_detail_udf).WithOne().HasForeignKey<shipping_detail_udf>("SHIPPING_ORDER_ID", "LINE_ID").HasPrincipalKey<shipping_order_detail>("SHIPPING_ORDER_ID", "LINE_ID");
            // Each sku has at most one alias, barcode, rule and udf row, matched on OWNER_ID plus
            // SKU_ID. The same SKU_ID under two owners is two skus, each with its own rows.
            modelBuilder.Entity<sku>().HasOne(x => x.sku_alias).WithOne().HasForeignKey<sku_alias>("OWNER_ID", "SKU_ID").HasPrincipalKey<sku>("OWNER_ID", "SKU_ID");
            modelBuilder.Entity<sku>().HasOne(x => x.sku_barcode).WithOne().HasForeignKey<sku_barcode>("OWNER_ID", "SKU_ID").HasPrincipalKey<sku>("OWNER_ID", "SKU_ID");
            modelBuilder.Entity<sku>().HasOne(x => x.sku_rule).WithOne().HasForeignKey<sku_rule>("OWNER_ID", "SKU_ID").HasPrincipalKey<sku>("OWNER_ID", "SKU_ID");
            modelBuilder.Entity<sku>().HasOne(x => x.sku_udf).WithOne().HasForeignKey<sku_udf>("OWNER_ID", "SKU_ID").HasPrincipalKey<sku>("OWNER_ID", "SKU_ID");
            // The entities of SCM.WMS7.MySql.Model.Models carry no mapping attributes: their table, key and view here.
            modelBuilder.Entity<SCM.WMS7.MySql.Model.Models.inv_transfer_batch>(b =>
            {
                // ToTable and HasKey are needed because EF's key convention looks only for a
                // property named Id or the type name followed by Id, and TRANSFER_BATCH_ID is
                // neither. Without HasKey, building the model would fail for want of a key.
                b.ToTable("inv_transfer_batch");
                b.HasKey(x => x.TRANSFER_BATCH_ID);
            });
            modelBuilder.Entity<SCM.WMS7.MySql.Model.Models.vinv_transfer_pick_detail_list>(b =>
            {
                // HasNoKey makes the type keyless: its rows are never tracked and cannot be saved,
                // Find cannot be used on it, and GetKeyNames returns nothing for it.
                b.HasNoKey();
                b.ToView("vinv_transfer_pick_detail_list");
            });
            // Tables the service layer inserts rows into without a key column of their own: an auto-increment ID.
            modelBuilder.Entity<tt_mivirio_labor_data_statistics>(b =>
            {
                // Property<long>("ID") declares the column by name and type; if the class has no
                // ID property, it becomes a shadow property reached through
                // Entry(e).Property("ID"). ValueGeneratedOnAdd makes EF leave the column out of
                // the INSERT and read the database's new value back into the entry after
                // SaveChanges.
                b.Property<long>("ID").ValueGeneratedOnAdd();
                // HasKey("ID") replaces any key the class's attributes declare, because fluent
                // configuration overrides attributes. GetKeyNames for this type returns ID alone.
                b.HasKey("ID");
            });
            modelBuilder.Entity<operation_error_log>(b =>
            {
                // This follows the same pattern. Several rows added before one SaveChanges each
                // get a temporary key for tracking, so they do not clash, and each receives its
                // real ID when it is inserted.
                b.Property<long>("ID").ValueGeneratedOnAdd();
                b.HasKey("ID");
            });
            modelBuilder.Entity<replenishment_log>(b =>
            {
                // This follows the same pattern. Reading ID right after Add gives EF's temporary
                // value; the row's real ID is there only once SaveChanges has returned.
                b.Property<long>("ID").ValueGeneratedOnAdd();
                b.HasKey("ID");
            });
            modelBuilder.Entity<wave_log>(b =>
            {
                // This follows the same pattern. If ID is set to a non-zero value before saving,
                // EF sends that value instead of letting the database choose one.
                b.Property<long>("ID").ValueGeneratedOnAdd();
                b.HasKey("ID");
            });
            modelBuilder.Entity<jaldaren_shipping_weighing_log>(b =>
            {
                // This follows the same pattern. The model assumes the column exists and is
                // generated by the database, so a table without it fails at the first query or
                // INSERT, because EF selects and returns ID.
                b.Property<long>("ID").ValueGeneratedOnAdd();
                b.HasKey("ID");
            });
            modelBuilder.Entity<receipt_sign_detail>(b =>
            {
                // This follows the same pattern. An entity read by a query also carries its ID in
                // the entry, because EF selects every mapped column, shadow ones included.
                b.Property<long>("ID").ValueGeneratedOnAdd();
                b.HasKey("ID");
            });
            modelBuilder.Entity<vas_class_type>(b =>
            {
                b.Property<long>("ID").ValueGeneratedOnAdd();
                b.HasKey("ID");
            });
            modelBuilder.Entity<import_data>(b =>
            {
                // This follows the same pattern. Rows are told apart by this generated ID, so two
                // identical import_data rows added in one call are still two entities and two
                // rows.
                b.Property<long>("ID").ValueGeneratedOnAdd();
                b.HasKey("ID");
            });
            modelBuilder.Entity<owner_op_setting_filter>(b =>
            {
                b.Property<long>("ID").ValueGeneratedOnAdd();
                b.HasKey("ID");
            });
            modelBuilder.Entity<tt_erp_label>(b =>
            {
                b.Property<long>("ID").ValueGeneratedOnAdd();
                b.HasKey("ID");
            });
            // A new task data row waits for its device task with EQUIPMENT_CODE '' (the column's default), as the
            // device task data sources read it; the row is inserted without the column while the code sets none.
            modelBuilder.Entity<shipping_pick_detail>().Property(e => e.EQUIPMENT_CODE).HasDefaultValueSql("''");
            // This is the same default for stockup detail rows. HasDefaultValueSql makes EF leave
            // EQUIPMENT_CODE out of an INSERT whenever the property is still null, its CLR
            // default, so the database default fills it; any value that is set is sent as is.
            modelBuilder.Entity<shipping_stockup_detail>().Property(e => e.EQUIPMENT_CODE).HasDefaultValueSql("''");
            // Because the column now has a database default, EF reads the stored value back after
            // SaveChanges, so a putaway task detail saved without an equipment code then holds the
            // column's default rather than null.
            modelBuilder.Entity<putaway_task_detail>().Property(e => e.EQUIPMENT_CODE).HasDefaultValueSql("''");
            modelBuilder.Entity<inv_move_pick_detail>().Property(e => e.EQUIPMENT_CODE).HasDefaultValueSql("''");
            modelBuilder.Entity<inv_count_detail>().Property(e => e.EQUIPMENT_CODE).HasDefaultValueSql("''");
            // This applies the same default to replenishment rows. A default acts only on insert,
            // so setting EQUIPMENT_CODE to null on an existing row writes NULL.
            modelBuilder.Entity<replenishment>().Property(e => e.EQUIPMENT_CODE).HasDefaultValueSql("''");
            // This is called last, so any settings that another part of this partial class adds
            // through it are applied after everything above and take precedence over it.
            OnModelCreatingPartial(modelBuilder);
        }

        /// <summary>
        /// This is a partial method with no body here. Another part of the class may supply one;
        /// with none, the call above does nothing.
        /// </summary>
        partial void OnModelCreatingPartial(ModelBuilder modelBuilder);
    }
}
