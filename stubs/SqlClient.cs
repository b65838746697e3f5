// Stand-in for SQL Server (System.Data.SqlClient), which can't be had here. It shadows System.Data's
// types of the same names and hands the given SQL, unchanged, to SQLite through Mono.Data.Sqlite.
// The server is a data folder (SQLSERVER_DATA, else "sqlserver" beside the exe): an instance is a
// subfolder, a database a file "<name>.db" in it.
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Mono.Data.Sqlite;

namespace System.Data.SqlClient
{
	public class SqlConnection : DbConnection
	{
		string connectionString;
		string instanceFolder;
		string database = "master";
		ConnectionState state = ConnectionState.Closed;
		internal SqliteConnection Sqlite;

		public SqlConnection(string connectionString)
		{
			this.connectionString = connectionString;
		}

		/// <summary>The data folder that stands for this machine's SQL Server.</summary>
		public static string DataFolder
		{
			get
			{
				string sFolder = Environment.GetEnvironmentVariable("SQLSERVER_DATA");
				if (string.IsNullOrEmpty(sFolder))
				{
					sFolder = Path.Combine(Path.GetDirectoryName(typeof(SqlConnection).Assembly.Location), "sqlserver");
				}
				return sFolder;
			}
		}

		/// <summary>The instance folder for "MACHINE\INSTANCE" (or a bare machine name, the default instance).</summary>
		public static string InstanceFolder(string sDataSource)
		{
			string sMachine = sDataSource, sInstance = "MSSQLSERVER";
			int iSlash = sDataSource.IndexOf('\\');
			if (iSlash >= 0)
			{
				sMachine = sDataSource.Substring(0, iSlash);
				sInstance = sDataSource.Substring(iSlash + 1);
			}
			string sFolder = Path.Combine(DataFolder, sInstance);
			bool bThisMachine = string.Equals(sMachine, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
				|| sMachine == "(local)" || sMachine == "." || string.Equals(sMachine, "localhost", StringComparison.OrdinalIgnoreCase);
			if (!bThisMachine || sInstance.Length == 0 || !Directory.Exists(sFolder))
			{
				// SqlClient raises SqlException for a server it cannot reach; this throws
				// InvalidOperationException instead, so a handler that catches only SqlException
				// does not see it.
				throw new InvalidOperationException("A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible: " + sDataSource);
			}
			return sFolder;
		}

		public override string ConnectionString { get { return connectionString; } set { connectionString = value; } }
		public override string Database { get { return database; } }
		/// <summary>
		/// Only the "Data Source" keyword is read, and DbConnectionStringBuilder throws when that
		/// keyword is absent, whereas SqlClient also accepts synonyms such as Server.
		/// </summary>
		public override string DataSource { get { return new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"].ToString(); } }
		public override string ServerVersion { get { return "SQLite " + SqliteConnection.SQLiteVersion; } }
		public override ConnectionState State { get { return state; } }

		/// <summary>
		/// Opens no database and ignores Initial Catalog and any credentials: Database stays
		/// "master" and commands throw until ChangeDatabase is called, whereas SqlClient's Open
		/// signs in and opens the catalog named in the connection string.
		/// </summary>
		public override void Open()
		{
			instanceFolder = InstanceFolder(DataSource);
			state = ConnectionState.Open;
		}

		public override void ChangeDatabase(string databaseName)
		{
			string sFile = Path.Combine(instanceFolder, databaseName + ".db");
			if (!File.Exists(sFile))
			{
				throw new InvalidOperationException("Database '" + databaseName + "' does not exist. Make sure that the name is entered correctly.");
			}
			CloseSqlite();
			Sqlite = new SqliteConnection("Data Source=" + sFile);
			Sqlite.Open();
			database = databaseName;
		}

		public override void Close()
		{
			CloseSqlite();
			state = ConnectionState.Closed;
		}

		void CloseSqlite()
		{
			if (Sqlite != null)
			{
				Sqlite.Dispose();
				Sqlite = null;
			}
		}

		/// <summary>
		/// Transactions are not supported here, unlike SqlClient.
		/// </summary>
		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { throw new NotSupportedException(); }
		protected override DbCommand CreateDbCommand() { return new SqlCommand(null, this); }
	}

	public class SqlCommand : DbCommand
	{
		readonly SqliteCommand command = new SqliteCommand();
		SqlConnection connection;

		public SqlCommand(string cmdText, SqlConnection connection)
		{
			command.CommandText = cmdText;
			this.connection = connection;
		}

		public override string CommandText { get { return command.CommandText; } set { command.CommandText = value; } }
		/// <summary>
		/// CommandTimeout starts at 0 rather than SqlClient's 30 seconds. Like CommandType, it is
		/// only stored, so a StoredProcedure type still runs the text as SQL.
		/// </summary>
		public override int CommandTimeout { get; set; }
		public override CommandType CommandType { get; set; }
		public override bool DesignTimeVisible { get; set; }
		public override UpdateRowSource UpdatedRowSource { get; set; }
		protected override DbConnection DbConnection { get { return connection; } set { connection = (SqlConnection)value; } }
		protected override DbParameterCollection DbParameterCollection { get { return command.Parameters; } }
		protected override DbTransaction DbTransaction { get; set; }
		public override void Cancel() { }
		public override void Prepare() { }
		/// <summary>
		/// Parameters made here, and the ones the Parameters collection holds, are SQLite's rather
		/// than SqlParameter objects.
		/// </summary>
		protected override DbParameter CreateDbParameter() { return command.CreateParameter(); }

		public new SqlDataReader ExecuteReader() { return new SqlDataReader(Bind().ExecuteReader()); }
		/// <summary>
		/// The CommandBehavior flags are ignored, unlike SqlClient, which honours options such as
		/// CloseConnection.
		/// </summary>
		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return ExecuteReader(); }
		public override object ExecuteScalar() { return Bind().ExecuteScalar(); }
		public override int ExecuteNonQuery() { return Bind().ExecuteNonQuery(); }

		static readonly Regex WorkspaceTreeCall = new Regex(@"^\s*select\s+dbo\.sasf_workspacesRetrieveTree\s*\(\s*(\d+)\s*\)\s*;?\s*$", RegexOptions.IgnoreCase);

		SqliteCommand Bind()
		{
			if (connection == null || connection.Sqlite == null)
			{
				throw new InvalidOperationException("ExecuteReader requires an open connection to a database.");
			}
			command.Connection = connection.Sqlite;
			// SQLite cannot call a schema-qualified function: the encyclopedia's workspace tree
			// function is answered here from the database's workspace rows.
			Match m = WorkspaceTreeCall.Match(command.CommandText);
			if (m.Success)
			{
				SqliteCommand tree = new SqliteCommand("select @Tree", connection.Sqlite);
				tree.Parameters.AddWithValue("@Tree", WorkspaceTree(long.Parse(m.Groups[1].Value)));
				return tree;
			}
			return command;
		}

		string WorkspaceTree(long lParent)
		{
			ArrayList rows = new ArrayList();
			using (SqliteCommand select = new SqliteCommand("select ID, ParentID, Name, Baseline, Description from Workspaces order by ID", connection.Sqlite))
			using (SqliteDataReader reader = select.ExecuteReader())
			{
				while (reader.Read())
				{
					object[] row = new object[5];
					reader.GetValues(row);
					rows.Add(row);
				}
			}
			StringBuilder sb = new StringBuilder();
			using (XmlWriter writer = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true, ConformanceLevel = ConformanceLevel.Fragment }))
			{
				WriteWorkspaces(writer, rows, lParent, "\\");
			}
			return sb.ToString();
		}

		static void WriteWorkspaces(XmlWriter writer, ArrayList rows, long lParent, string sParentPath)
		{
			foreach (object[] row in rows)
			{
				long lRowParent = row[1] == DBNull.Value ? 0 : Convert.ToInt64(row[1]);
				if (lRowParent != lParent)
				{
					continue;
				}
				string sPath = sParentPath + "\\" + row[2];
				writer.WriteStartElement("Workspace");
				writer.WriteAttributeString("ID", row[0].ToString());
				writer.WriteAttributeString("Name", row[2].ToString());
				writer.WriteAttributeString("Baseline", row[3].ToString());
				writer.WriteAttributeString("Description", row[4].ToString());
				writer.WriteAttributeString("Path", sPath);
				WriteWorkspaces(writer, rows, Convert.ToInt64(row[0]), sPath);
				writer.WriteEndElement();
			}
		}
	}

	/// <summary>Hands each call to SQLite's reader.</summary>
	public class SqlDataReader : DbDataReader
	{
		readonly DbDataReader reader;

		internal SqlDataReader(DbDataReader reader)
		{
			this.reader = reader;
		}

		public override object this[int ordinal] { get { return reader[ordinal]; } }
		public override object this[string name] { get { return reader[name]; } }
		public override int Depth { get { return reader.Depth; } }
		public override int FieldCount { get { return reader.FieldCount; } }
		public override bool HasRows { get { return reader.HasRows; } }
		public override bool IsClosed { get { return reader.IsClosed; } }
		public override int RecordsAffected { get { return reader.RecordsAffected; } }
		public override bool Read() { return reader.Read(); }
		public override bool NextResult() { return reader.NextResult(); }
		public override void Close() { reader.Close(); }
		public override string GetString(int ordinal) { return reader.GetString(ordinal); }
		public override object GetValue(int ordinal) { return reader.GetValue(ordinal); }
		public override int GetValues(object[] values) { return reader.GetValues(values); }
		public override bool IsDBNull(int ordinal) { return reader.IsDBNull(ordinal); }
		public override string GetName(int ordinal) { return reader.GetName(ordinal); }
		public override int GetOrdinal(string name) { return reader.GetOrdinal(name); }
		public override string GetDataTypeName(int ordinal) { return reader.GetDataTypeName(ordinal); }
		public override Type GetFieldType(int ordinal) { return reader.GetFieldType(ordinal); }
		public override bool GetBoolean(int ordinal) { return reader.GetBoolean(ordinal); }
		public override byte GetByte(int ordinal) { return reader.GetByte(ordinal); }
		public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { return reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length); }
		public override char GetChar(int ordinal) { return reader.GetChar(ordinal); }
		public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { return reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length); }
		public override DateTime GetDateTime(int ordinal) { return reader.GetDateTime(ordinal); }
		public override decimal GetDecimal(int ordinal) { return reader.GetDecimal(ordinal); }
		public override double GetDouble(int ordinal) { return reader.GetDouble(ordinal); }
		public override float GetFloat(int ordinal) { return reader.GetFloat(ordinal); }
		public override Guid GetGuid(int ordinal) { return reader.GetGuid(ordinal); }
		public override short GetInt16(int ordinal) { return reader.GetInt16(ordinal); }
		public override int GetInt32(int ordinal) { return reader.GetInt32(ordinal); }
		public override long GetInt64(int ordinal) { return reader.GetInt64(ordinal); }
		public override IEnumerator GetEnumerator() { return reader.GetEnumerator(); }
	}
}
