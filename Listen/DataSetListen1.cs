/*
 * Defines a typed DataSet of three tables whose row classes expose the untyped column values as
 * typed properties. The constructor creates each table, which adds its own columns by name and
 * type, and exposes it through a get-only property. Each table overrides GetRowType and
 * NewRowFromBuilder so that the rows it creates or loads are its own row class, which lets the
 * New...Row methods cast safely. New rows start with every column empty, so a typed getter works
 * only after its value has been set or read in.
 */
using System;
using System.Data;

namespace Listen
{
   /// <summary>
   /// Typed DataSet of one code list: the 100 codes (DataTableListe1), the contract they belong to
   /// (DataTableContract1) and the list's format version (DataTableDataSetInfo). Written by hand;
   /// the table names and the DataSet name are the XML element names, so ReadXml into a new
   /// DataSetListen1 fills the typed tables.
   /// </summary>
   class DataSetListen1 : DataSet
   {
      /// <summary>
      /// The tables are added once here, and the get-only properties keep returning these same
      /// instances.
      /// </summary>
      public DataSetListen1()
      {
         DataSetName = "DataSetListen1";
         Tables.Add(DataTableListe1 = new DataTableListe1DataTable());
         Tables.Add(DataTableContract1 = new DataTableContract1DataTable());
         Tables.Add(DataTableDataSetInfo = new DataTableDataSetInfoDataTable());
      }

      public DataTableListe1DataTable DataTableListe1 { get; }

      public DataTableContract1DataTable DataTableContract1 { get; }

      public DataTableDataSetInfoDataTable DataTableDataSetInfo { get; }

      #region DataTableListe1
      /// <summary>
      /// Every column allows DBNull and has no default, so a row from NewDataTableListe1Row holds
      /// DBNull in all four columns until they are set.
      /// </summary>
      public class DataTableListe1DataTable : TypedTableBase<DataTableListe1Row>
      {
         public DataTableListe1DataTable()
         {
            TableName = "DataTableListe1";
            Columns.Add("VertragID", typeof(string));
            Columns.Add("CodeNr", typeof(int));
            Columns.Add("Code", typeof(string));
            Columns.Add("Used", typeof(bool));
         }

         /// <summary>
         /// This is Rows.Count, so rows marked deleted but not yet accepted are still counted.
         /// </summary>
         public int Count
         {
            get { return Rows.Count; }
         }

         /// <summary>
         /// NewRow calls NewRowFromBuilder below, so this cast succeeds; the row stays detached
         /// until it is passed to AddDataTableListe1Row.
         /// </summary>
         public DataTableListe1Row NewDataTableListe1Row()
         {
            return (DataTableListe1Row)NewRow();
         }

         /// <summary>
         /// Rows.Add throws if the row already belongs to this table or to another one.
         /// </summary>
         public void AddDataTableListe1Row(DataTableListe1Row row)
         {
            Rows.Add(row);
         }

         /// <summary>
         /// DataTable uses this type when it creates arrays of its rows.
         /// </summary>
         protected override Type GetRowType()
         {
            return typeof(DataTableListe1Row);
         }

         /// <summary>
         /// Every row this table makes, by NewRow or while data is loaded, is built here; without
         /// this override the rows would be plain DataRow objects and the casts in this class would
         /// throw.
         /// </summary>
         protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
         {
            return new DataTableListe1Row(builder);
         }
      }

      public class DataTableListe1Row : DataRow
      {
         internal DataTableListe1Row(DataRowBuilder builder) : base(builder)
         {
         }

         /// <summary>
         /// The getters cast the stored object directly, so a cell holding DBNull throws
         /// InvalidCastException; check IsNull with the column name first for rows that may lack a
         /// value.
         /// </summary>
         public string VertragID
         {
            get { return (string)this["VertragID"]; }
            set { this["VertragID"] = value; }
         }

         public int CodeNr
         {
            get { return (int)this["CodeNr"]; }
            set { this["CodeNr"] = value; }
         }

         public string Code
         {
            get { return (string)this["Code"]; }
            set { this["Code"] = value; }
         }

         /// <summary>
         /// A row added without setting Used holds DBNull, so this getter throws for it instead of
         /// returning false.
         /// </summary>
         public bool Used
         {
            get { return (bool)this["Used"]; }
            set { this["Used"] = value; }
         }
      }
      #endregion

      #region DataTableContract1
      /// <summary>
      /// The contract rows use the same VertragID column name as the code rows, but no relation or
      /// key links the two tables, so any matching is left to the caller.
      /// </summary>
      public class DataTableContract1DataTable : TypedTableBase<DataTableContract1Row>
      {
         public DataTableContract1DataTable()
         {
            TableName = "DataTableContract1";
            Columns.Add("VertragID", typeof(string));
            Columns.Add("VertragNummer", typeof(string));
            Columns.Add("BC", typeof(int));
            Columns.Add("EingelesenAm", typeof(DateTime));
            Columns.Add("AddInfo", typeof(string));
         }

         public DataTableContract1Row NewDataTableContract1Row()
         {
            return (DataTableContract1Row)NewRow();
         }

         public void AddDataTableContract1Row(DataTableContract1Row row)
         {
            Rows.Add(row);
         }

         protected override Type GetRowType()
         {
            return typeof(DataTableContract1Row);
         }

         protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
         {
            return new DataTableContract1Row(builder);
         }
      }

      public class DataTableContract1Row : DataRow
      {
         internal DataTableContract1Row(DataRowBuilder builder) : base(builder)
         {
         }

         public string VertragID
         {
            get { return (string)this["VertragID"]; }
            set { this["VertragID"] = value; }
         }

         public string VertragNummer
         {
            get { return (string)this["VertragNummer"]; }
            set { this["VertragNummer"] = value; }
         }

         public int BC
         {
            get { return (int)this["BC"]; }
            set { this["BC"] = value; }
         }

         /// <summary>
         /// Reading an unset EingelesenAm throws like the other getters; there is no default date.
         /// </summary>
         public DateTime EingelesenAm
         {
            get { return (DateTime)this["EingelesenAm"]; }
            set { this["EingelesenAm"] = value; }
         }

         public string AddInfo
         {
            get { return (string)this["AddInfo"]; }
            set { this["AddInfo"] = value; }
         }
      }
      #endregion

      #region DataTableDataSetInfo
      /// <summary>
      /// Holds the format version in a single Version column; nothing here limits the table to one
      /// row.
      /// </summary>
      public class DataTableDataSetInfoDataTable : TypedTableBase<DataTableDataSetInfoRow>
      {
         public DataTableDataSetInfoDataTable()
         {
            TableName = "DataTableDataSetInfo";
            Columns.Add("Version", typeof(int));
         }

         public DataTableDataSetInfoRow NewDataTableDataSetInfoRow()
         {
            return (DataTableDataSetInfoRow)NewRow();
         }

         public void AddDataTableDataSetInfoRow(DataTableDataSetInfoRow row)
         {
            Rows.Add(row);
         }

         protected override Type GetRowType()
         {
            return typeof(DataTableDataSetInfoRow);
         }

         protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
         {
            return new DataTableDataSetInfoRow(builder);
         }
      }

      public class DataTableDataSetInfoRow : DataRow
      {
         internal DataTableDataSetInfoRow(DataRowBuilder builder) : base(builder)
         {
         }

         /// <summary>
         /// An unset Version cell throws InvalidCastException rather than returning 0.
         /// </summary>
         public int Version
         {
            get { return (int)this["Version"]; }
            set { this["Version"] = value; }
         }
      }
      #endregion
   }
}
