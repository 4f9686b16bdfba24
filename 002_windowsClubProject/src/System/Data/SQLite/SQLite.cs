// a System.Data.SQLite facade over Microsoft.Data.Sqlite - the same
// constructors, ExecuteNonQuery/ExecuteScalar/ExecuteReader, the reader's [name] and
// [ordinal] indexers (which return object values) and SQLiteDataAdapter(sql, conn).Fill(),
// so callers written against System.Data.SQLite keep working unchanged.
//
// Named parameters absent from the SQL text are renamed to the token actually in it,
// so callers may name their parameters with or without the prefix the SQL uses.

using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SQLite
{
    public sealed class SQLiteConnection : IDisposable
    {
        /// <summary>
        /// The wrapped Microsoft.Data.Sqlite connection. It is internal so that the command
        /// constructor and SQLiteDataAdapter can create commands on it directly.
        /// </summary>
        internal readonly SqliteConnection Inner;

        public SQLiteConnection(string connectionString)
        {
            // The caller's string is rebuilt with DefaultTimeout set to 30, the default command
            // timeout in seconds for commands created on this connection.
            Inner = new SqliteConnection(new SqliteConnectionStringBuilder(connectionString) { DefaultTimeout = 30 }.ToString());
        }

        public ConnectionState State => Inner.State;

        /// <summary>busy_timeout 5000 - a second connection writing while another reads
        /// must wait, never fail "database is locked"</summary>
        public void Open()
        {
            // busy_timeout is a per-connection SQLite setting, so it is issued after every Open,
            // reopens after Close included.
            Inner.Open();
            using (var pragma = Inner.CreateCommand())
            {
                pragma.CommandText = "PRAGMA busy_timeout = 5000;";
                pragma.ExecuteNonQuery();
            }
        }

        public void Close() => Inner.Close();

        public SQLiteCommand CreateCommand() => new SQLiteCommand(Inner.CreateCommand());

        public void Dispose() => Inner.Dispose();
    }

    public sealed class SQLiteCommand : IDisposable
    {
        internal readonly SqliteCommand Inner;

        /// <summary>the command-text constructor, on the given connection</summary>
        public SQLiteCommand(string commandText, SQLiteConnection connection)
            : this(connection.Inner.CreateCommand())
        {
            // This runs after the internal constructor, so Parameters already wraps this command's
            // collection by the time the text is set.
            Inner.CommandText = commandText;
        }

        public CommandType CommandType { get; set; } = CommandType.Text;

        internal SQLiteCommand(SqliteCommand inner)
        {
            Inner = inner;
            // The wrapper shares the inner command's own parameter collection, so AddWithValue
            // calls land on the command that executes.
            Parameters = new SQLiteParameterCollection(inner.Parameters);
        }

        public string CommandText
        {
            get => Inner.CommandText;
            set => Inner.CommandText = value;
        }

        public SQLiteParameterCollection Parameters { get; }

        public int ExecuteNonQuery()
        {
            // Names are aligned on every execution, so parameters added, or text changed, after
            // construction are still matched.
            MatchParameterNames();
            return Inner.ExecuteNonQuery();
        }

        public object ExecuteScalar()
        {
            MatchParameterNames();
            return Inner.ExecuteScalar();
        }

        public SQLiteDataReader ExecuteReader()
        {
            MatchParameterNames();
            return new SQLiteDataReader(Inner.ExecuteReader());
        }

        /// <summary>passes the behavior on, so a CloseConnection reader closes
        /// its connection when it is closed</summary>
        public SQLiteDataReader ExecuteReader(CommandBehavior behavior)
        {
            MatchParameterNames();
            return new SQLiteDataReader(Inner.ExecuteReader(behavior));
        }

        /// <summary>see the file header - a named parameter callers set but whose exact
        /// name may be absent from the SQL is aligned to the parameter token actually in it</summary>
        private void MatchParameterNames()
        {
            string sql = Inner.CommandText ?? "";
            foreach (DbParameter p in Inner.Parameters)
            {
                string name = p.ParameterName;
                // A name found verbatim in the SQL as a whole token (case-sensitive, not only as
                // the start of a longer one) is left as it is, and so is an unnamed parameter.
                if (string.IsNullOrEmpty(name) || Regex.IsMatch(sql, Regex.Escape(name) + @"(?![A-Za-z0-9_])")) continue;
                // The search ignores case, and the lookahead forbids a following letter, digit or
                // underscore, so '@band' never matches inside '@bandid'. The exact token was
                // already absent, so a match means the SQL spells the name in a different case:
                // '@BandId' against SQL '@bandid' is renamed '@bandid'. When nothing matches, the
                // name stays unchanged.
                var found = Regex.Match(sql, Regex.Escape(name) + @"(?![A-Za-z0-9_])", RegexOptions.IgnoreCase);
                if (found.Success) p.ParameterName = found.Value;
            }
        }

        public void Dispose() => Inner.Dispose();
    }

    /// <summary>System.Data.SQLite's parameter collection: a value handed over as a DateTime
    /// is written as an invariant "yyyy-MM-dd HH:mm:ss.FFFFFFF" string, so stored dates
    /// compare correctly as text.</summary>
    public sealed class SQLiteParameterCollection
    {
        private readonly SqliteParameterCollection inner;
        internal SQLiteParameterCollection(SqliteParameterCollection inner) => this.inner = inner;

        public SqliteParameter AddWithValue(string parameterName, object value)
        {
            // A null value becomes DBNull.Value, which the provider binds as SQL NULL.
            if (value == null) value = DBNull.Value;
            else if (value is DateTime d)
                value = d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
            // A DateTime is turned into text before it is added, with no time-zone conversion, and
            // FFFFFFF drops trailing zeros of the fraction; all other values pass through
            // unchanged.
            return inner.AddWithValue(parameterName, value);
        }

        public int Count => inner.Count;

        public void Clear() => inner.Clear();
    }

    public sealed class SQLiteDataReader : IDisposable
    {
        internal readonly SqliteDataReader Inner;
        internal SQLiteDataReader(SqliteDataReader inner) => Inner = inner;

        public bool Read() => Inner.Read();

        public bool HasRows => Inner.HasRows;
        public int FieldCount => Inner.FieldCount;

        /// <summary>
        /// Returns the provider's untyped value, DBNull.Value for a NULL column as ADO.NET readers
        /// do; no typed conversion happens here.
        /// </summary>
        public object this[string name] => Inner[name];

        /// <summary>object values, not Microsoft's typed reads - intentional: 0/1 integers
        /// flow through Convert.ToBoolean and post-conversions read whatever was stored</summary>
        public object this[int ordinal] => Inner[ordinal];

        public void Close() => Inner.Close();

        public void Dispose() => Inner.Dispose();
    }

    public sealed class SQLiteDataAdapter : IDisposable
    {
        private readonly string commandText;
        private readonly SQLiteConnection connection;

        /// <summary>System.Data.SQLite's SQLiteDataAdapter pattern: a reader
        /// into the caller's table.</summary>
        public SQLiteDataAdapter(string commandText, SQLiteConnection connection)
        {
            this.commandText = commandText;
            this.connection = connection;
        }

        /// <summary>load every row into the caller's (already shaped) table, restoring the
        /// connection's state - returns the number of rows added</summary>
        public int Fill(DataTable table)
        {
            // a connection opened here is closed here
            bool whoOpenedConnection = false;
            // Records whether this call opened the connection, so a connection the caller already
            // had open stays open afterwards.
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
                whoOpenedConnection = true;
            }
            try
            {
                // The command is created on the inner connection directly, so no parameters are
                // bound and no name matching runs; commandText must be complete SQL.
                using var cmd = connection.Inner.CreateCommand();
                cmd.CommandText = commandText;
                using var reader = cmd.ExecuteReader();
                // Load with OverwriteChanges merges rows that match an existing primary key
                // instead of adding them, so the count covers only new rows: a table that goes
                // from 4 rows to 10 returns 6.
                int before = table.Rows.Count; table.Load(reader, LoadOption.OverwriteChanges); return table.Rows.Count - before;
            }
            finally { if (whoOpenedConnection) connection.Close(); }
        }

        /// <summary>
        /// Nothing to release here: the connection belongs to the caller, and each Fill disposes
        /// its own command and reader.
        /// </summary>
        public void Dispose() { }
    }
}
