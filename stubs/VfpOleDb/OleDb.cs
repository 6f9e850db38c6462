// ZASTĘPNIK (stand-in) dostawcy Visual FoxPro OLE DB (VFPOLEDB.1) dla systemów innych niż Windows.
// Nie jest to System.Data.OleDb: ma tylko to, co wywołuje req_slican w Program.cs.
// Czyta tabelę .dbf leżącą obok bazy .dbc wskazanej przez "Data Source" i wykonuje jedną postać zapytania:
//   SELECT kolumny FROM tabela WHERE kolumna LIKE ?
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Data.OleDb
{
	public class OleDbConnection
	{
		internal string DataSource = "";
		public ConnectionState State = ConnectionState.Closed;

		public OleDbConnection(string connectionString)
		{
			foreach (string part in connectionString.Split(';'))
			{
				string[] kv = part.Split('=', 2);
				if (kv.Length == 2 && kv[0].Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
				{
					DataSource = kv[1].Trim();
				}
			}
		}
		public void Open()
		{
			if (!File.Exists(DataSource))
			{
				throw new InvalidOperationException("Brak bazy danych: " + DataSource);
			}
			State = ConnectionState.Open;
		}
		public void Close()
		{
			State = ConnectionState.Closed;
		}
	}

	public class OleDbParameterCollection
	{
		internal List<object> Values = new List<object>();

		/// <summary>
		/// Returns nothing, unlike the library method, which returns the OleDbParameter it adds.
		/// </summary>
		public void AddWithValue(string name, object value)
		{
			Values.Add(value);
		}
	}

	public class OleDbCommand
	{
		private static readonly Regex query = new Regex(@"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s+WHERE\s+(\w+)\s+LIKE\s+\?\s*$", RegexOptions.IgnoreCase);
		private readonly string text;
		private readonly OleDbConnection connection;
		public OleDbParameterCollection Parameters = new OleDbParameterCollection();

		public OleDbCommand(string commandText, OleDbConnection conn)
		{
			text = commandText;
			connection = conn;
		}
		/// <summary>
		/// Runs whether or not Open was called, unlike the library, which throws
		/// InvalidOperationException when the connection is not open.
		/// </summary>
		public OleDbDataReader ExecuteReader()
		{
			Match m = query.Match(text);
			if (!m.Success)
			{
				throw new NotSupportedException("Nieobsługiwane zapytanie: " + text);
			}
			string folder = Path.GetDirectoryName(Path.GetFullPath(connection.DataSource));
			string file = Directory.EnumerateFiles(folder).FirstOrDefault(f => Path.GetFileName(f).Equals(m.Groups[2].Value + ".dbf", StringComparison.OrdinalIgnoreCase));
			if (file == null)
			{
				throw new InvalidOperationException("Brak tabeli: " + m.Groups[2].Value);
			}
			Regex like = new Regex("^" + Regex.Escape(Parameters.Values[0].ToString()).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.Singleline);
			string[] columns = m.Groups[1].Value.Split(',').Select(c => c.Trim()).ToArray();
			return new OleDbDataReader(Dbf.Read(file).Where(r => like.IsMatch(r[m.Groups[3].Value].ToString()))
				.Select(r => columns.ToDictionary(c => c, c => r[c], StringComparer.OrdinalIgnoreCase)).ToList());
		}
	}

	public class OleDbDataReader
	{
		private readonly List<Dictionary<string, object>> rows;
		private int current = -1;

		internal OleDbDataReader(List<Dictionary<string, object>> result)
		{
			rows = result;
		}
		public bool Read()
		{
			return ++current < rows.Count;
		}
		/// <summary>
		/// An unknown column name throws KeyNotFoundException here, not the
		/// IndexOutOfRangeException the library reader gives.
		/// </summary>
		public object this[string name]
		{
			get { return rows[current][name]; }
		}
		/// <summary>
		/// After Close, Read here just returns false, whereas the library reader throws
		/// InvalidOperationException.
		/// </summary>
		public void Close()
		{
			current = rows.Count;
		}
	}

	// plik tabeli FoxPro/dBase: nagłówek, opisy pól zakończone 0x0D, rekordy stałej długości (pierwszy bajt '*' = usunięty)
	internal static class Dbf
	{
		public static IEnumerable<Dictionary<string, object>> Read(string path)
		{
			byte[] b = File.ReadAllBytes(path);
			int count = BitConverter.ToInt32(b, 4);
			int header = BitConverter.ToUInt16(b, 8);
			int length = BitConverter.ToUInt16(b, 10);
			var fields = new List<(string name, char type, int offset, int size)>();
			int offset = 1;
			for (int p = 32; p + 32 <= header && b[p] != 0x0D; p += 32)
			{
				string name = Encoding.ASCII.GetString(b, p, 11).TrimEnd('\0', ' ');
				fields.Add((name, (char)b[p + 11], offset, b[p + 16]));
				offset += b[p + 16];
			}
			for (int i = 0; i < count; i++)
			{
				int start = header + i * length;
				if (b[start] == '*')
				{
					continue;
				}
				var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
				foreach (var f in fields)
				{
					row[f.name] = Value(b, start + f.offset, f.type, f.size);
				}
				yield return row;
			}
		}

		private static object Value(byte[] b, int at, char type, int size)
		{
			string s = Encoding.Latin1.GetString(b, at, size);
			switch (type)
			{
				case 'N':
				case 'F':
					return s.Trim().Length == 0 ? 0m : decimal.Parse(s.Trim(), CultureInfo.InvariantCulture);
				case 'I':
					return BitConverter.ToInt32(b, at);
				default:
					return s.TrimEnd();
			}
		}
	}
}
