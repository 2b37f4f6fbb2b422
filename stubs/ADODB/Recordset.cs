// Stand-in for ADODB (the ADO recordset of the adodb interop assembly) as Helm's COM objects return it:
// a forward-only cursor over rows held in memory (a DataTable); a NULL column reads as DBNull.Value, as in ADO.
using System;
using System.Data;

namespace ADODB
{
	public class Recordset
	{
		const string NoRecord = "Either BOF or EOF is True, or the current record has been deleted.";
		readonly DataTable m_rows;
		int m_position;

		public Recordset(DataTable rows)
		{
			m_rows = rows;
			Fields = new Fields(this);
		}

		public Fields Fields { get; }
		public bool EOF => m_position >= m_rows.Rows.Count;

		public void MoveNext()
		{
			if (EOF)
				throw new InvalidOperationException(NoRecord);
			m_position++;
		}

		public void Close() { }

		internal DataColumn Column(object name) => m_rows.Columns[(string) name];

		internal DataRow Current
		{
			get
			{
				if (EOF)
					throw new InvalidOperationException(NoRecord);
				return m_rows.Rows[m_position];
			}
		}
	}

	public class Fields
	{
		readonly Recordset m_rs;

		internal Fields(Recordset rs) { m_rs = rs; }

		/// <summary>A field by name; an unknown name throws, as in ADO.</summary>
		public Field this[object index]
		{
			get
			{
				DataColumn column = m_rs.Column(index);
				if (column == null)
					throw new IndexOutOfRangeException("Item cannot be found in the collection corresponding to the requested name or ordinal: " + index);
				return new Field(m_rs, column);
			}
		}
	}

	public class Field
	{
		readonly Recordset m_rs;
		readonly DataColumn m_column;

		internal Field(Recordset rs, DataColumn column) { m_rs = rs; m_column = column; }

		public object Value => m_rs.Current[m_column];
	}
}
