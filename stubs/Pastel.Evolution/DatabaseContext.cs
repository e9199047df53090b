/*
 * Stand-in for the ERP's .NET SDK (namespace Pastel.Evolution), written from the program's calls.
 * The ERP's SQL Server databases cannot be had here, so the company and common databases are
 * local SQLite files (schema and seed in stubs/db). The program's own T-SQL strings reach SQLite
 * through ExecuteCommand*, which adapts the few T-SQL forms the program uses on their way.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Pastel.Evolution
{
    public class EvolutionException : Exception
    {
        public EvolutionException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>An open database: DataSource is the folder that holds it, Database its name.</summary>
    public class EvolutionConnection
    {
        internal readonly SqliteConnection Sqlite;
        public string ConnectionString { get; }
        public string DataSource { get; }
        public string Database { get; }

        internal EvolutionConnection(string connectionString)
        {
            ConnectionString = connectionString;
            var builder = new SqliteConnectionStringBuilder(connectionString);
            string path = builder.DataSource ?? "";
            if (!Path.IsPathRooted(path))
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
            DataSource = Path.GetDirectoryName(Path.GetFullPath(path));
            Database = Path.GetFileNameWithoutExtension(path);
            builder.DataSource = path;
            builder.FailIfMissing = true;
            Sqlite = new SqliteConnection(builder.ConnectionString);
        }

        internal void Open()
        {
            try
            {
                Sqlite.Open();
                using (var cmd = new SqliteCommand("SELECT count(*) FROM sqlite_master", Sqlite))
                    cmd.ExecuteScalar();
            }
            catch (Exception ex)
            {
                throw new EvolutionException($"Cannot open database [{Database}] on [{DataSource}]: {ex.Message}", ex);
            }
        }
    }

    public static class DatabaseContext
    {
        private static SqliteTransaction _transaction;
        private static Agent _currentAgent;

        public static EvolutionConnection DBConnection { get; private set; }
        public static EvolutionConnection CommonDBConnection { get; private set; }
        public static string CompatibleDatabaseVersion => "11.00.000";
        public static int DefaultCommandTimeout { get; set; } = 30;
        public static Branch _ContextBranch { get; private set; } = new Branch();
        public static bool IsConnectionOpen => DBConnection?.Sqlite.State == ConnectionState.Open;
        public static bool IsTransactionPending => _transaction != null;
        public static string SerialNumber { get; private set; }

        public static Agent CurrentAgent
        {
            get => _currentAgent ?? (IsConnectionOpen && Agent.FindByName("Admin") >= 0 ? _currentAgent = Agent.GetByName("Admin") : null);
            set => _currentAgent = value;
        }

        /// <summary>The company's name as the common database lists it for this company database.</summary>
        public static string CompanyName => CommonDBConnection == null || DBConnection == null || !IsConnectionOpen ? "" :
            Convert.ToString(Scalar(CommonDBConnection.Sqlite, "SELECT CompanyName FROM Companies WHERE DatabaseName = @p0", DBConnection.Database));

        static DatabaseContext()
        {
            SqliteFunction.RegisterFunction(typeof(GetDateFunction));
            SqliteFunction.RegisterFunction(typeof(GetUtcDateFunction));
            SqliteFunction.RegisterFunction(typeof(RightFunction));
            SqliteFunction.RegisterFunction(typeof(ReplicateFunction));
        }

        public static void CreateCommonDBConnection(string connectionString)
        {
            CommonDBConnection = new EvolutionConnection(connectionString);
            CommonDBConnection.Open();
        }

        public static void CreateConnection(string connectionString)
        {
            if (CommonDBConnection == null)
                throw new EvolutionException("The common database connection must be created first");
            DBConnection = new EvolutionConnection(connectionString);
            _currentAgent = null;
            _transaction = null;
            DBConnection.Open();
            if (Scalar(CommonDBConnection.Sqlite, "SELECT count(*) FROM Companies WHERE DatabaseName = @p0", DBConnection.Database).ToString() == "0")
                throw new EvolutionException($"Database [{DBConnection.Database}] is not a company registered in the common database");
        }

        /// <summary>The ERP's own licence belongs to its host; the program's registration is checked elsewhere.</summary>
        public static void SetLicense(string serialNumber, string authKey) => SerialNumber = serialNumber;

        public static void SetBranchContext(int branchID) => _ContextBranch = branchID > 0 ? new Branch(branchID) : new Branch();

        public static void BeginTran()
        {
            if (_transaction != null) throw new EvolutionException("A transaction is already pending");
            _transaction = Connection.BeginTransaction();
        }

        public static void CommitTran()
        {
            var tran = _transaction ?? throw new EvolutionException("No transaction is pending");
            _transaction = null;
            tran.Commit();
        }

        public static void RollbackTran()
        {
            var tran = _transaction ?? throw new EvolutionException("No transaction is pending");
            _transaction = null;
            tran.Rollback();
        }

        public static int ExecuteCommandNonQuery(string sql)
        {
            int count = 0;
            foreach (var statement in Adapt(sql))
                using (var cmd = Command(statement, new object[0]))
                    count += cmd.ExecuteNonQuery();
            return count;
        }

        public static object ExecuteCommandScalar(string sql)
        {
            object result = null;
            foreach (var statement in Adapt(sql))
                using (var cmd = Command(statement, new object[0]))
                    result = cmd.ExecuteScalar();
            return result;
        }

        public static DataTable ExecuteCommandDataTable(string sql)
        {
            var table = new DataTable();
            foreach (var statement in Adapt(sql))
                table = Query(statement);
            return table;
        }

        internal static SqliteConnection Connection => IsConnectionOpen ? DBConnection.Sqlite :
            throw new EvolutionException("No open connection to the company database");

        /// <summary>A command on the company database (in its pending transaction), or on the connection given.</summary>
        internal static SqliteCommand Command(string sql, object[] args, SqliteConnection connection = null)
        {
            var cmd = new SqliteCommand(sql, connection ?? Connection, connection == null ? _transaction : null) { CommandTimeout = DefaultCommandTimeout };
            for (int i = 0; i < args.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
            return cmd;
        }

        internal static DataTable Query(string sql, params object[] args)
        {
            using (var cmd = Command(sql, args))
            using (var reader = cmd.ExecuteReader())
            {
                var table = new DataTable();
                for (int i = 0; i < reader.FieldCount; i++)
                    table.Columns.Add(reader.GetName(i), typeof(object));
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
                return table;
            }
        }

        internal static object Scalar(string sql, params object[] args)
        {
            using (var cmd = Command(sql, args))
                return cmd.ExecuteScalar();
        }

        private static object Scalar(SqliteConnection connection, string sql, params object[] args)
        {
            using (var cmd = Command(sql, args, connection))
                return cmd.ExecuteScalar();
        }

        internal static long Insert(string table, IDictionary<string, object> values)
        {
            var columns = values.Keys.ToList();
            Scalar($"INSERT INTO [{table}] ({string.Join(", ", columns.Select(c => "[" + c + "]"))}) VALUES ({string.Join(", ", columns.Select((c, i) => "@p" + i))})",
                columns.Select(c => values[c]).ToArray());
            return Convert.ToInt64(Scalar("SELECT last_insert_rowid()"));
        }

        internal static HashSet<string> Columns(string table)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in Query($"PRAGMA table_info([{table}])").Rows)
                set.Add(row["name"].ToString());
            return set;
        }

        // ---- T-SQL to SQLite, for the forms the program's SQL uses ----

        private static readonly Regex IfExists = new Regex(@"^\s*IF\s+(NOT\s+)?EXISTS\s*(\((?>[^()]+|\((?<d>)|\)(?<-d>))*(?(d)(?!))\))\s*(?:BEGIN\s+(.*?)\s+END|(.*?))\s*(?:ELSE\s+BEGIN\s+(.*?)\s+END)?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex UpdateJoin = new Regex(@"^\s*UPDATE\s+(\w+)\s+SET\s+(.*?)\s+FROM\s+(\w+)\s+\1\s+INNER\s+JOIN\s+(\w+)\s+(\w+)\s+ON\s+(.*?)\s+WHERE\s+(.*)$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>Splits a T-SQL batch into SQLite statements, running IF EXISTS branches as it goes.</summary>
        private static IEnumerable<string> Adapt(string sql)
        {
            var match = IfExists.Match(sql);
            if (match.Success)
            {
                bool exists = Query("SELECT EXISTS " + Translate(match.Groups[2].Value)).Rows[0][0].ToString() == "1";
                string branch = exists != match.Groups[1].Success
                    ? (match.Groups[3].Success ? match.Groups[3].Value : match.Groups[4].Value)
                    : match.Groups[5].Value;
                return string.IsNullOrWhiteSpace(branch) ? new string[0] : Adapt(branch).ToList();
            }
            var statements = new List<string>();
            foreach (var statement in SplitStatements(Translate(sql)))
            {
                var update = UpdateJoin.Match(statement);
                statements.Add(update.Success
                    ? $"UPDATE [{update.Groups[3].Value}] AS {update.Groups[1].Value} SET {update.Groups[2].Value} FROM [{update.Groups[4].Value}] AS {update.Groups[5].Value} WHERE ({update.Groups[6].Value}) AND {update.Groups[7].Value}"
                    : statement);
            }
            return statements;
        }

        /// <summary>Rewrites the T-SQL forms outside string literals.</summary>
        private static string Translate(string sql)
        {
            var parts = Regex.Split(sql, "('(?:[^']|'')*')");
            for (int i = 0; i < parts.Length; i += 2)
            {
                string code = parts[i];
                code = Regex.Replace(code, @"\bIsNull\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
                code = Regex.Replace(code, @"\(\s*MAX\s*\)", "", RegexOptions.IgnoreCase);
                // RIGHT is a keyword of SQLite (RIGHT JOIN): the function is registered as RIGHTSTR.
                code = Regex.Replace(code, @"\bRIGHT\s*\(", "RIGHTSTR(", RegexOptions.IgnoreCase);
                // T-SQL ends a number at a letter ("= 1AND"); SQLite needs the space.
                code = Regex.Replace(code, @"(?<![\w.])(\d+)(AND|OR)\b", "$1 $2", RegexOptions.IgnoreCase);
                code = Regex.Replace(code, @"\bSELECT\s+TOP\s+(\d+)\b(.*)$", "SELECT$2 LIMIT $1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                // T-SQL joins strings with +: where a side is a string function or literal, use ||.
                code = Regex.Replace(code, @"\+(?=\s*(?:RIGHT|LEFT|REPLICATE|CAST|$))", "||", RegexOptions.IgnoreCase);
                code = Regex.Replace(code, @"^\s*\+", "||");
                // Statements that T-SQL runs one after another without a separator.
                code = Regex.Replace(code, @"(?<=\S\s*)(?<![;(]\s*)\b(UPDATE|INSERT|DELETE)\b", ";$1", RegexOptions.IgnoreCase);
                parts[i] = code;
            }
            return string.Concat(parts);
        }

        private static IEnumerable<string> SplitStatements(string sql)
        {
            var parts = Regex.Split(sql, "('(?:[^']|'')*')");
            var current = new System.Text.StringBuilder();
            for (int i = 0; i < parts.Length; i++)
            {
                if (i % 2 == 1) { current.Append(parts[i]); continue; }
                var pieces = parts[i].Split(';');
                for (int j = 0; j < pieces.Length; j++)
                {
                    if (j > 0) { if (current.ToString().Trim() != "") yield return current.ToString(); current.Clear(); }
                    current.Append(pieces[j]);
                }
            }
            if (current.ToString().Trim() != "") yield return current.ToString();
        }

        [SqliteFunction(Name = "GETDATE", Arguments = 0, FuncType = FunctionType.Scalar)]
        private class GetDateFunction : SqliteFunction
        {
            /// <summary>
            /// Gives local time as text to the whole second, whereas SQL Server's GETDATE returns a
            /// datetime value that carries fractions of a second.
            /// </summary>
            public override object Invoke(object[] args) => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        [SqliteFunction(Name = "GETUTCDATE", Arguments = 0, FuncType = FunctionType.Scalar)]
        private class GetUtcDateFunction : SqliteFunction
        {
            public override object Invoke(object[] args) => DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
        }

        [SqliteFunction(Name = "RIGHTSTR", Arguments = 2, FuncType = FunctionType.Scalar)]
        private class RightFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                string s = Convert.ToString(args[0]);
                // A negative length is clamped to 0 and gives an empty string, whereas SQL
                // Server's RIGHT raises an error for a negative length.
                int n = Math.Max(0, Math.Min(s.Length, Convert.ToInt32(args[1])));
                return s.Substring(s.Length - n);
            }
        }

        [SqliteFunction(Name = "REPLICATE", Arguments = 2, FuncType = FunctionType.Scalar)]
        private class ReplicateFunction : SqliteFunction
        {
            /// <summary>
            /// A negative count gives an empty string here, whereas SQL Server's REPLICATE returns
            /// NULL for a negative count.
            /// </summary>
            public override object Invoke(object[] args) =>
                string.Concat(Enumerable.Repeat(Convert.ToString(args[0]), Math.Max(0, Convert.ToInt32(args[1]))));
        }
    }

    public static class Defaults
    {
        /// <summary>The ledger period that holds the date; with checkBlocked a blocked period is refused.</summary>
        public static int GetGLPeriod(DateTime date, bool checkBlocked)
        {
            var rows = DatabaseContext.Query("SELECT idPeriod, bBlocked FROM _etblPeriod WHERE dPeriodStart <= @p0 AND dPeriodEnd >= @p0 ORDER BY idPeriod LIMIT 1",
                date.ToString("yyyy-MM-dd")).Rows;
            if (rows.Count == 0)
                throw new EvolutionException($"No ledger period holds the date {date:yyyy-MM-dd}");
            if (checkBlocked && rows[0]["bBlocked"].ToString() == "1")
                throw new EvolutionException($"The ledger period for {date:yyyy-MM-dd} is blocked");
            return Convert.ToInt32(rows[0]["idPeriod"]);
        }

        public static class Inventory
        {
            public static class AutoNumbering
            {
                public static bool IsEnabled => Convert.ToString(DatabaseContext.Scalar(
                    "SELECT bAutoNumber FROM StDfTbl WHERE IFNULL(StDfTbl_iBranchID, 0) = @p0", DatabaseContext._ContextBranch.LongID)) == "1";
            }
        }
    }
}
