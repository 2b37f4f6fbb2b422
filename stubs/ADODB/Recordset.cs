// Stand-in for ADODB (the ADO recordset of the adodb interop assembly) as Helm's COM objects return it:
// a forward-only cursor over rows held in memory (a DataTable); a NULL column reads as DBNull.Value, as in ADO.
using System;
using System.Data;

namespace ADODB
{
	public class Recordset
	{
		readonly DataTable m_table;
		int m_pos;

		public Recordset(DataTable rows)
		{
			m_table = rows;
			Fields = new Fields(this);
		}

		public Fields Fields { get; }
		public bool EOF => m_table == null || m_pos >= m_table.Rows.Count;
		public bool BOF => m_table == null || m_table.Rows.Count == 0 || m_pos < 0;
		public int RecordCount => m_table == null ? 0 : m_table.Rows.Count;

		public void MoveNext()
		{
			if (EOF)
				throw new InvalidOperationException("Either BOF or EOF is True, or the current record has been deleted.");
			m_pos++;
		}

		public void MoveFirst() { m_pos = 0; }

		public void Close() { }

		internal DataTable Table => m_table;

		internal DataRow Current
		{
			get
			{
				if (EOF)
					throw new InvalidOperationException("Either BOF or EOF is True, or the current record has been deleted.");
				return m_table.Rows[m_pos];
			}
		}
	}

	public class Fields
	{
		readonly Recordset m_rs;

		internal Fields(Recordset rs) { m_rs = rs; }

		public int Count => m_rs.Table == null ? 0 : m_rs.Table.Columns.Count;

		/// <summary>A field by name or by ordinal; an unknown name throws as ADO does.</summary>
		public Field this[object index]
		{
			get
			{
				DataColumn c = index is string name ? m_rs.Table?.Columns[name] : m_rs.Table?.Columns[Convert.ToInt32(index)];
				if (c == null)
					throw new IndexOutOfRangeException("Item cannot be found in the collection corresponding to the requested name or ordinal: " + index);
				return new Field(m_rs, c);
			}
		}
	}

	public class Field
	{
		readonly Recordset m_rs;
		readonly DataColumn m_column;

		internal Field(Recordset rs, DataColumn column) { m_rs = rs; m_column = column; }

		public string Name => m_column.ColumnName;
		public object Value => m_rs.Current[m_column];
	}
}
