// Stand-in for the SAP Business One DI API (SAPbobsCOM), with only the members the add-on calls.
// The company is a small SQLite database in memory, made from the embedded company.sql (OADM ...);
// a Recordset runs its SQL there.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;

namespace SAPbobsCOM
{
    public enum BoObjectTypes { BoRecordset = 300 }
    public enum BoDataServerTypes { dst_MSSQL2017 = 10, dst_HANADB = 9 }

    public class Company
    {
        private static Company _current;
        private readonly SQLiteConnection _connection;

        internal static Company Current { get { return _current ?? (_current = new Company()); } }

        public string CompanyName { get { return this.Read("CompnyName"); } }
        public string CompanyDB { get { return this.Read("DbName"); } }
        public string Server { get { return this.Read("Server"); } }
        /// <summary>
        /// Always dst_MSSQL2017 in this stub, whatever database it runs on; the DI API reports the
        /// server type that the connected company actually uses.
        /// </summary>
        public BoDataServerTypes DbServerType { get { return BoDataServerTypes.dst_MSSQL2017; } }
        public int Version { get { return int.Parse(this.Read("Version")); } }
        internal string InstallationId { get { return this.Read("InstallNo"); } }
        internal string SystemId { get { return this.Read("SystemNo"); } }

        private Company()
        {
            _connection = new SQLiteConnection("Data Source=:memory:");
            _connection.Open();
            using (var reader = new StreamReader(typeof(Company).Assembly.GetManifestResourceStream("company.sql")))
            using (var command = new SQLiteCommand(reader.ReadToEnd(), _connection))
                command.ExecuteNonQuery();
        }

        public object GetBusinessObject(BoObjectTypes type)
        {
            // The requested type is ignored and a Recordset over the in-memory database is always
            // returned; the DI API returns a new object of whatever type is asked for.
            return new Recordset(_connection);
        }

        private string Read(string column)
        {
            var recordset = new Recordset(_connection);
            recordset.DoQuery("SELECT " + column + " FROM OADM");
            return Convert.ToString(recordset.Fields.Item(column).Value);
        }
    }

    public class Recordset
    {
        private readonly SQLiteConnection _connection;

        public Fields Fields { get; private set; } = new Fields(new Dictionary<string, object>());

        internal Recordset(SQLiteConnection connection)
        {
            _connection = connection;
        }

        /// <summary>Runs the query and keeps its first row.</summary>
        public void DoQuery(string query)
        {
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            lock (_connection)
                using (var command = new SQLiteCommand(query, _connection))
                using (var reader = command.ExecuteReader())
                    if (reader.Read())
                        for (int i = 0; i < reader.FieldCount; i++)
                            row[reader.GetName(i)] = reader.GetValue(i);
            this.Fields = new Fields(row);
        }
    }

    public class Fields
    {
        private readonly Dictionary<string, object> _row;

        internal Fields(Dictionary<string, object> row)
        {
            _row = row;
        }

        public Field Item(object index)
        {
            object value = null;
            if (index is int i ? i >= _row.Count : !_row.TryGetValue((string)index, out value))
                throw new ArgumentException("Fields - Invalid field " + index);
            return new Field { Value = index is int n ? _row.Values.ElementAt(n) : value };
        }
    }

    public class Field
    {
        public dynamic Value { get; internal set; }
    }
}
