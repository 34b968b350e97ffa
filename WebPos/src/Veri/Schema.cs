// Schema: the time format every table stores, and the core tables no module creates (the modules add
// theirs through Aktarma.EnsureSchema). Version 3 is kept in user_version.
using System;
using System.Globalization;

namespace WebPos
{
    /// <summary>
    /// Holds the schema text and Ensure, which runs against one tenant database; every CREATE here
    /// uses IF NOT EXISTS, so running Ensure on each start only adds what is missing.
    /// </summary>
    public static class Schema
    {
        /// <summary>
        /// Ensure compares this with the stored user_version and only ever raises the stored value
        /// to it; raising it means a database stamped 3 or higher skips the version-dependent steps
        /// in Ensure.
        /// </summary>
        public const int Version = 3;

        /// <summary>Local time as yyyy-MM-ddTHH:mm:ss; compared as text by the reports.</summary>
        public static string Now() { return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture); }

        /// <summary>The master store's table (as Sistem.MigrateTo creates it on SQL Server).</summary>
        public const string TenantsDdl = "CREATE TABLE IF NOT EXISTS tenants(id INTEGER PRIMARY KEY, code TEXT UNIQUE NOT NULL COLLATE NOCASE, name TEXT, created_at TEXT, active INTEGER DEFAULT 1, plan TEXT DEFAULT '');";

        /// <summary>
        /// One script of ';'-separated statements, split by Sql.Split before running. Because each
        /// CREATE TABLE is IF NOT EXISTS, a column added to a table here reaches new databases
        /// only; an existing table keeps its old columns. Time columns hold text in the format Now
        /// returns.
        /// </summary>
        public const string Core = @"
CREATE TABLE IF NOT EXISTS settings(k TEXT PRIMARY KEY, v TEXT);
CREATE TABLE IF NOT EXISTS roles(id INTEGER PRIMARY KEY, name TEXT, is_admin INTEGER DEFAULT 0, perms TEXT DEFAULT '');
CREATE TABLE IF NOT EXISTS users(id INTEGER PRIMARY KEY, name TEXT, pin TEXT, role_id INTEGER DEFAULT 0, active INTEGER DEFAULT 1);
CREATE TABLE IF NOT EXISTS screen_menus(id INTEGER PRIMARY KEY, name TEXT);
CREATE TABLE IF NOT EXISTS sm_categories(id INTEGER PRIMARY KEY, menu_id INTEGER, name TEXT, color TEXT DEFAULT '', sort INTEGER DEFAULT 0, columns INTEGER DEFAULT 0, fast INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS sm_items(id INTEGER PRIMARY KEY, category_id INTEGER, menu_item_id INTEGER, name TEXT DEFAULT '', color TEXT DEFAULT '', sort INTEGER DEFAULT 0, auto_select INTEGER DEFAULT 0, default_tags TEXT DEFAULT '');
CREATE TABLE IF NOT EXISTS menu_items(id INTEGER PRIMARY KEY, name TEXT, group_code TEXT DEFAULT '', barcode TEXT DEFAULT '', tag TEXT DEFAULT '', active INTEGER DEFAULT 1);
CREATE TABLE IF NOT EXISTS portions(id INTEGER PRIMARY KEY, menu_item_id INTEGER, name TEXT, price REAL DEFAULT 0, multiplier REAL DEFAULT 1, sort INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS tag_groups(id INTEGER PRIMARY KEY, name TEXT, color TEXT DEFAULT '', min_sel INTEGER DEFAULT 0, max_sel INTEGER DEFAULT 0, free_tagging INTEGER DEFAULT 0, add_price_to_order INTEGER DEFAULT 0, sort INTEGER DEFAULT 0, hidden INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS tags(id INTEGER PRIMARY KEY, group_id INTEGER, name TEXT, price REAL DEFAULT 0, max_qty INTEGER DEFAULT 0, sort INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS tag_maps(id INTEGER PRIMARY KEY, group_id INTEGER, menu_item_id INTEGER DEFAULT 0, group_code TEXT DEFAULT '', ticket_type_id INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS ticket_tag_groups(id INTEGER PRIMARY KEY, name TEXT, kind TEXT DEFAULT '', tags TEXT DEFAULT '', sort INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS ticket_types(id INTEGER PRIMARY KEY, name TEXT, screen_menu_id INTEGER DEFAULT 0, entity_types TEXT DEFAULT '', sort INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS departments(id INTEGER PRIMARY KEY, name TEXT, ticket_type_id INTEGER DEFAULT 0, sort INTEGER DEFAULT 0, price_tag TEXT DEFAULT '', screen_menu_id INTEGER DEFAULT 0, renk TEXT DEFAULT '');
CREATE TABLE IF NOT EXISTS entity_types(id INTEGER PRIMARY KEY, name TEXT, entity_name TEXT, fields TEXT DEFAULT '[]', sort INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS entities(id INTEGER PRIMARY KEY, type_id INTEGER, name TEXT, custom TEXT DEFAULT '', notes TEXT DEFAULT '', created_at TEXT, active INTEGER DEFAULT 1);
CREATE TABLE IF NOT EXISTS entity_screens(id INTEGER PRIMARY KEY, name TEXT, type_id INTEGER DEFAULT 0, ticket_type_id INTEGER DEFAULT 0, mode TEXT DEFAULT 'grid', columns INTEGER DEFAULT 0, sort INTEGER DEFAULT 0,
  departments TEXT DEFAULT '', state_filter TEXT DEFAULT '', layout TEXT DEFAULT '', bg TEXT DEFAULT '', samba_id INTEGER DEFAULT 0, button_header TEXT, renk TEXT DEFAULT '', kapali INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS screen_entities(screen_id INTEGER NOT NULL, entity_id INTEGER NOT NULL, sort INTEGER DEFAULT 0);
CREATE INDEX IF NOT EXISTS ix_screen_entities ON screen_entities(screen_id, entity_id);
CREATE TABLE IF NOT EXISTS calc_types(id INTEGER PRIMARY KEY, name TEXT, method INTEGER DEFAULT 0, amount REAL DEFAULT 0, max_amount REAL DEFAULT 0, decrease INTEGER DEFAULT 0, use_plain_sum INTEGER DEFAULT 0, toggle INTEGER DEFAULT 0, sort INTEGER DEFAULT 0, perm TEXT DEFAULT '');
CREATE TABLE IF NOT EXISTS calc_selectors(id INTEGER PRIMARY KEY, name TEXT, header TEXT DEFAULT '', calc_types TEXT DEFAULT '', sort INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS payment_types(id INTEGER PRIMARY KEY, name TEXT, color TEXT DEFAULT '', sort INTEGER DEFAULT 0, active INTEGER DEFAULT 1, is_cash INTEGER DEFAULT 0, account_entity INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS work_periods(id INTEGER PRIMARY KEY, start_at TEXT, start_by TEXT DEFAULT '', start_desc TEXT DEFAULT '', end_at TEXT, end_by TEXT DEFAULT '', end_desc TEXT DEFAULT '');
CREATE TABLE IF NOT EXISTS tickets(id INTEGER PRIMARY KEY, number INTEGER DEFAULT 0, ticket_type_id INTEGER DEFAULT 0, department_id INTEGER DEFAULT 0, wp_id INTEGER DEFAULT 0,
  date TEXT, last_order_date TEXT DEFAULT '', last_payment_date TEXT DEFAULT '', last_modified_user TEXT DEFAULT '', is_closed INTEGER DEFAULT 0, is_locked INTEGER DEFAULT 0,
  plain_sum REAL DEFAULT 0, total REAL DEFAULT 0, paid REAL DEFAULT 0, remaining REAL DEFAULT 0, note TEXT DEFAULT '', tags TEXT DEFAULT '[]', states TEXT DEFAULT '[]',
  version INTEGER DEFAULT 0, created_by TEXT DEFAULT '', closed_at TEXT DEFAULT '');
CREATE TABLE IF NOT EXISTS orders(id INTEGER PRIMARY KEY, ticket_id INTEGER NOT NULL, menu_item_id INTEGER DEFAULT 0, name TEXT DEFAULT '', portion TEXT DEFAULT '', price REAL DEFAULT 0,
  qty REAL DEFAULT 1, price_tag TEXT DEFAULT '', calculate_price INTEGER DEFAULT 1, decrease_inventory INTEGER DEFAULT 1, locked INTEGER DEFAULT 0, order_number INTEGER DEFAULT 0,
  group_code TEXT DEFAULT '', tags TEXT DEFAULT '[]', states TEXT DEFAULT '[]', note TEXT DEFAULT '', user TEXT DEFAULT '', date TEXT);
CREATE TABLE IF NOT EXISTS payments(id INTEGER PRIMARY KEY, ticket_id INTEGER NOT NULL, payment_type_id INTEGER DEFAULT 0, name TEXT DEFAULT '', amount REAL DEFAULT 0, tendered REAL DEFAULT 0, date TEXT, user TEXT DEFAULT '', wp_id INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS calculations(id INTEGER PRIMARY KEY, ticket_id INTEGER NOT NULL, calc_type_id INTEGER DEFAULT 0, name TEXT DEFAULT '', method INTEGER DEFAULT 0, amount REAL DEFAULT 0, calc_amount REAL DEFAULT 0, decrease INTEGER DEFAULT 0, use_plain_sum INTEGER DEFAULT 0, sort INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS ticket_entities(id INTEGER PRIMARY KEY, ticket_id INTEGER NOT NULL, type_id INTEGER DEFAULT 0, entity_id INTEGER DEFAULT 0, name TEXT DEFAULT '', custom TEXT DEFAULT '{}');
CREATE TABLE IF NOT EXISTS calls(id INTEGER PRIMARY KEY, phone TEXT, entity_id INTEGER DEFAULT 0, date TEXT, device TEXT DEFAULT '', handled INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS audit_log(id INTEGER PRIMARY KEY, date TEXT, user TEXT, action TEXT, detail TEXT);
CREATE INDEX IF NOT EXISTS ix_tickets_closed ON tickets(is_closed);
CREATE INDEX IF NOT EXISTS ix_tickets_wp ON tickets(wp_id);
CREATE INDEX IF NOT EXISTS ix_orders_ticket ON orders(ticket_id);
CREATE INDEX IF NOT EXISTS ix_payments_ticket ON payments(ticket_id);
CREATE INDEX IF NOT EXISTS ix_payments_wp ON payments(wp_id);
CREATE INDEX IF NOT EXISTS ix_calculations_ticket ON calculations(ticket_id);
CREATE INDEX IF NOT EXISTS ix_ticket_entities_ticket ON ticket_entities(ticket_id);
CREATE INDEX IF NOT EXISTS ix_ticket_entities_entity ON ticket_entities(entity_id);
CREATE INDEX IF NOT EXISTS ix_entities_type ON entities(type_id);
CREATE INDEX IF NOT EXISTS ix_calls_date ON calls(date);";

        /// <summary>Creates the core tables, then each module's (Aktarma.EnsureSchema, and okc_fis), and brings user_version to 3.</summary>
        public static void Ensure(TenantDb t)
        {
            // The whole sequence runs under one lock so that the version read at the start and the
            // version written at the end belong to the same run.
            lock (t.W)
            {
                // Read before any script runs, because the upgrade step and the final write must
                // see the version the database had when opened, not the value this run sets.
                int v = t.Db.UserVersion;
                // Core tables are created first, ahead of the module and okc_fis scripts below.
                t.Db.Exec(Core);
                Aktarma.EnsureSchema(t);
                t.Db.Exec(Okc.Ddl); // okc_fis too: Okc.Sema runs once per code per process, so a copy (Sistem.MigrateTo) or a switch would miss it
                // A version-1 database gets the v2 delivery screens (as Gecis does after copying one).
                if (v == 1) Seed.UpgradeV2(t);
                // Worked cases: v=0 (new database) creates the tables and jumps straight to 3
                // without UpgradeV2; v=1 runs UpgradeV2 then writes 3; v=2 only writes 3; v=3 or
                // higher writes nothing.
                if (v < Version) t.Db.UserVersion = Version;
            }
        }
    }
}
