/*
 * Defines a typed DataSet by hand: five tables, each built from a shared base that takes column
 * names and types in pairs, and a typed row class per table whose properties read columns through
 * one checked getter. The DataSet constructor adds all five tables, so writing and reading the set
 * as XML covers them together, with table and column names becoming element names. No primary key
 * or unique constraint is declared, so rules such as one partner-keys row per host are kept by
 * callers, as the HPB parser does by deleting old rows first.
 */
using System;
using System.Data;

namespace NorviVo
{
    /// <summary>
    /// The contract data set (written by hand, no designer file): the institute, the user's keys
    /// and certificates, the order id counters and the bank's public keys.
    /// Kept in the contract file by ClassClientConfiguration (WriteXml / ReadXml).
    /// </summary>
    internal class DataSetClientConfig : DataSet
    {
        /// <summary>
        /// Each table is created once with the DataSet and exposed read-only. The constructor must
        /// still add it to Tables, or it would take no part in reading or writing.
        /// </summary>
        public DataTableInstituteDataTable DataTableInstitute { get; } = new DataTableInstituteDataTable();
        public DataTableMyKeysDataTable DataTableMyKeys { get; } = new DataTableMyKeysDataTable();
        public DataTableMyCertsDataTable DataTableMyCerts { get; } = new DataTableMyCertsDataTable();
        public DataTableOrderIdDataTable DataTableOrderId { get; } = new DataTableOrderIdDataTable();
        public DataTablePartnerKeysDataTable DataTablePartnerKeys { get; } = new DataTablePartnerKeysDataTable();

        public DataSetClientConfig()
        {
            // DataSetName becomes the root element name when the set is written as XML.
            DataSetName = "DataSetClientConfig";
            Tables.Add(DataTableInstitute);
            Tables.Add(DataTableMyKeys);
            Tables.Add(DataTableMyCerts);
            Tables.Add(DataTableOrderId);
            Tables.Add(DataTablePartnerKeys);
        }

        /// <summary>
        /// Common part of the typed tables: columns, typed rows for Select and LINQ.
        /// </summary>
        internal abstract class ConfigTable<TRow> : TypedTableBase<TRow> where TRow : DataRow
        {
            /// <summary>
            /// Columns come as alternating name and type. For DataTableOrderId the pairs
            /// HostID/string, PartnerID/string, OrderType/string and LastID/int are taken at i = 0,
            /// 2, 4, 6. An odd count makes columns[i + 1] run past the end, and a value of the
            /// wrong kind fails the cast.
            /// </summary>
            protected ConfigTable(string name, params object[] columns)
            {
                TableName = name;
                for (int i = 0; i < columns.Length; i += 2)
                {
                    Columns.Add((string)columns[i], (Type)columns[i + 1]);
                }
            }

            /// <summary>
            /// Reports the row class to DataTable, which uses it when building arrays of rows.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(TRow);
            }

            /// <summary>
            /// The cast holds because each table overrides NewRowFromBuilder to build its own row
            /// class. The row stays detached until it is added to Rows.
            /// </summary>
            protected TRow NewTypedRow()
            {
                return (TRow)NewRow();
            }
        }

        /// <summary>
        /// Common part of the typed rows.
        /// </summary>
        internal abstract class ConfigRow : DataRow
        {
            protected ConfigRow(DataRowBuilder rb) : base(rb)
            {
            }

            /// <summary>
            /// Every typed getter goes through here. A DBNull column raises StrongTypingException
            /// naming the column and table; otherwise the value is unboxed to T, which must match
            /// the column's type exactly, such as int for Port.
            /// </summary>
            protected T Get<T>(string column)
            {
                if (IsNull(column))
                {
                    throw new StrongTypingException(string.Format("The value for column '{0}' in table '{1}' is DBNull.", column, Table.TableName), null);
                }
                return (T)this[column];
            }
        }

        internal class DataTableInstituteDataTable : ConfigTable<DataTableInstituteRow>
        {
            /// <summary>
            /// No column has a default value, so a new row's columns are DBNull until set, and
            /// reading any of them first throws. Only UseCertsAsKeys and MyAuthCertId have null
            /// checks.
            /// </summary>
            public DataTableInstituteDataTable() : base("DataTableInstitute",
                "BIC", typeof(string), "Protokoll", typeof(string), "Port", typeof(int), "DNS", typeof(string),
                "Path", typeof(string), "HostID", typeof(string), "PartnerID", typeof(string), "UserID", typeof(string),
                "Name", typeof(string), "Ort", typeof(string), "EbicsVersion", typeof(string), "InitState", typeof(int),
                "UseCertsAsKeys", typeof(bool), "MyAuthCertId", typeof(string), "MyCryptCertId", typeof(string),
                "MySignCertId", typeof(string))
            {
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new DataTableInstituteRow(builder);
            }

            public DataTableInstituteRow NewDataTableInstituteRow()
            {
                return NewTypedRow();
            }

            /// <summary>
            /// Rows.Add attaches a row made by NewDataTableInstituteRow; adding a row that already
            /// belongs to a table throws.
            /// </summary>
            public void AddDataTableInstituteRow(DataTableInstituteRow row)
            {
                Rows.Add(row);
            }
        }

        internal class DataTableInstituteRow : ConfigRow
        {
            internal DataTableInstituteRow(DataRowBuilder rb) : base(rb)
            {
            }

            public string BIC { get { return Get<string>("BIC"); } set { this["BIC"] = value; } }
            public string Protokoll { get { return Get<string>("Protokoll"); } set { this["Protokoll"] = value; } }
            /// <summary>
            /// Get&lt;int&gt; unboxes the stored value, so the column must hold an int; a DBNull
            /// port throws rather than returning zero.
            /// </summary>
            public int Port { get { return Get<int>("Port"); } set { this["Port"] = value; } }
            public string DNS { get { return Get<string>("DNS"); } set { this["DNS"] = value; } }
            public string Path { get { return Get<string>("Path"); } set { this["Path"] = value; } }
            public string HostID { get { return Get<string>("HostID"); } set { this["HostID"] = value; } }
            public string PartnerID { get { return Get<string>("PartnerID"); } set { this["PartnerID"] = value; } }
            public string UserID { get { return Get<string>("UserID"); } set { this["UserID"] = value; } }
            public string Name { get { return Get<string>("Name"); } set { this["Name"] = value; } }
            public string Ort { get { return Get<string>("Ort"); } set { this["Ort"] = value; } }
            public string EbicsVersion { get { return Get<string>("EbicsVersion"); } set { this["EbicsVersion"] = value; } }
            public int InitState { get { return Get<int>("InitState"); } set { this["InitState"] = value; } }
            public bool UseCertsAsKeys { get { return Get<bool>("UseCertsAsKeys"); } set { this["UseCertsAsKeys"] = value; } }
            public string MyAuthCertId { get { return Get<string>("MyAuthCertId"); } set { this["MyAuthCertId"] = value; } }
            public string MyCryptCertId { get { return Get<string>("MyCryptCertId"); } set { this["MyCryptCertId"] = value; } }
            public string MySignCertId { get { return Get<string>("MySignCertId"); } set { this["MySignCertId"] = value; } }

            /// <summary>
            /// Lets a caller test the column before reading it, since the getter throws on DBNull.
            /// </summary>
            public bool IsUseCertsAsKeysNull() { return IsNull("UseCertsAsKeys"); }
            public bool IsMyAuthCertIdNull() { return IsNull("MyAuthCertId"); }
            /// <summary>
            /// Setting DBNull clears a certificate id; the matching getter then throws until a
            /// value is set again.
            /// </summary>
            public void SetMyAuthCertIdNull() { this["MyAuthCertId"] = DBNull.Value; }
            public void SetMyCryptCertIdNull() { this["MyCryptCertId"] = DBNull.Value; }
            public void SetMySignCertIdNull() { this["MySignCertId"] = DBNull.Value; }
        }

        internal class DataTableMyKeysDataTable : ConfigTable<DataTableMyKeysRow>
        {
            public DataTableMyKeysDataTable() : base("DataTableMyKeys", "Id", typeof(string), "Bazooga", typeof(string))
            {
            }

            /// <summary>
            /// Each table repeats the same three members: NewRowFromBuilder for its row class, a
            /// typed NewRow and a typed Add.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new DataTableMyKeysRow(builder);
            }

            public DataTableMyKeysRow NewDataTableMyKeysRow()
            {
                return NewTypedRow();
            }

            public void AddDataTableMyKeysRow(DataTableMyKeysRow row)
            {
                Rows.Add(row);
            }
        }

        internal class DataTableMyKeysRow : ConfigRow
        {
            internal DataTableMyKeysRow(DataRowBuilder rb) : base(rb)
            {
            }

            public string Id { get { return Get<string>("Id"); } set { this["Id"] = value; } }
            public string Bazooga { get { return Get<string>("Bazooga"); } set { this["Bazooga"] = value; } }
        }

        internal class DataTableMyCertsDataTable : ConfigTable<DataTableMyCertsRow>
        {
            /// <summary>
            /// The row class for this table has no null helpers, so reading any unset column throws
            /// from Get.
            /// </summary>
            public DataTableMyCertsDataTable() : base("DataTableMyCerts", "Id", typeof(string), "FilenamePublic", typeof(string),
                "FilenamePrivate", typeof(string), "PwdPrivate", typeof(string), "Bazooga", typeof(string))
            {
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new DataTableMyCertsRow(builder);
            }

            public DataTableMyCertsRow NewDataTableMyCertsRow()
            {
                return NewTypedRow();
            }

            public void AddDataTableMyCertsRow(DataTableMyCertsRow row)
            {
                Rows.Add(row);
            }
        }

        internal class DataTableMyCertsRow : ConfigRow
        {
            internal DataTableMyCertsRow(DataRowBuilder rb) : base(rb)
            {
            }

            public string Id { get { return Get<string>("Id"); } set { this["Id"] = value; } }
            public string FilenamePublic { get { return Get<string>("FilenamePublic"); } set { this["FilenamePublic"] = value; } }
            public string FilenamePrivate { get { return Get<string>("FilenamePrivate"); } set { this["FilenamePrivate"] = value; } }
            public string PwdPrivate { get { return Get<string>("PwdPrivate"); } set { this["PwdPrivate"] = value; } }
            public string Bazooga { get { return Get<string>("Bazooga"); } set { this["Bazooga"] = value; } }
        }

        internal class DataTableOrderIdDataTable : ConfigTable<DataTableOrderIdRow>
        {
            /// <summary>
            /// LastID is an int column, so its getter unboxes to int. Nothing in the table ties one
            /// row to a single host, partner and order type combination.
            /// </summary>
            public DataTableOrderIdDataTable() : base("DataTableOrderId", "HostID", typeof(string), "PartnerID", typeof(string),
                "OrderType", typeof(string), "LastID", typeof(int))
            {
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new DataTableOrderIdRow(builder);
            }

            public DataTableOrderIdRow NewDataTableOrderIdRow()
            {
                return NewTypedRow();
            }

            public void AddDataTableOrderIdRow(DataTableOrderIdRow row)
            {
                Rows.Add(row);
            }
        }

        internal class DataTableOrderIdRow : ConfigRow
        {
            internal DataTableOrderIdRow(DataRowBuilder rb) : base(rb)
            {
            }

            public string HostID { get { return Get<string>("HostID"); } set { this["HostID"] = value; } }
            public string PartnerID { get { return Get<string>("PartnerID"); } set { this["PartnerID"] = value; } }
            public string OrderType { get { return Get<string>("OrderType"); } set { this["OrderType"] = value; } }
            public int LastID { get { return Get<int>("LastID"); } set { this["LastID"] = value; } }
        }

        internal class DataTablePartnerKeysDataTable : ConfigTable<DataTablePartnerKeysRow>
        {
            /// <summary>
            /// TsReceived is typed DateTime and Accepted bool, while TsAccespted is a string
            /// column. The HPB parser fills every column except TsAccespted, which stays DBNull.
            /// </summary>
            public DataTablePartnerKeysDataTable() : base("DataTablePartnerKeys", "HostID", typeof(string),
                "VersionAuth", typeof(string), "ModulusAuthB64", typeof(string), "ExponentAuthB64", typeof(string),
                "VersionCrypt", typeof(string), "ModulusCryptB64", typeof(string), "ExponentCryptB64", typeof(string),
                "TsReceived", typeof(DateTime), "Accepted", typeof(bool), "TsAccespted", typeof(string))
            {
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new DataTablePartnerKeysRow(builder);
            }

            public DataTablePartnerKeysRow NewDataTablePartnerKeysRow()
            {
                return NewTypedRow();
            }

            public void AddDataTablePartnerKeysRow(DataTablePartnerKeysRow row)
            {
                Rows.Add(row);
            }
        }

        internal class DataTablePartnerKeysRow : ConfigRow
        {
            internal DataTablePartnerKeysRow(DataRowBuilder rb) : base(rb)
            {
            }

            /// <summary>
            /// Each property reads and writes the column of the same name by string, so these names
            /// must match the ones given in the table constructor, or access fails at run time.
            /// </summary>
            public string HostID { get { return Get<string>("HostID"); } set { this["HostID"] = value; } }
            public string VersionAuth { get { return Get<string>("VersionAuth"); } set { this["VersionAuth"] = value; } }
            public string ModulusAuthB64 { get { return Get<string>("ModulusAuthB64"); } set { this["ModulusAuthB64"] = value; } }
            public string ExponentAuthB64 { get { return Get<string>("ExponentAuthB64"); } set { this["ExponentAuthB64"] = value; } }
            public string VersionCrypt { get { return Get<string>("VersionCrypt"); } set { this["VersionCrypt"] = value; } }
            public string ModulusCryptB64 { get { return Get<string>("ModulusCryptB64"); } set { this["ModulusCryptB64"] = value; } }
            public string ExponentCryptB64 { get { return Get<string>("ExponentCryptB64"); } set { this["ExponentCryptB64"] = value; } }
            public DateTime TsReceived { get { return Get<DateTime>("TsReceived"); } set { this["TsReceived"] = value; } }
            public bool Accepted { get { return Get<bool>("Accepted"); } set { this["Accepted"] = value; } }
            /// <summary>
            /// Throws StrongTypingException while the column is DBNull, as it is on every row the
            /// HPB parser adds.
            /// </summary>
            public string TsAccespted { get { return Get<string>("TsAccespted"); } set { this["TsAccespted"] = value; } }

            /// <summary>
            /// The only null test on this row; check it before reading TsAccespted.
            /// </summary>
            public bool IsTsAccesptedNull() { return IsNull("TsAccespted"); }
        }
    }
}
