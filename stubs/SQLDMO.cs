// Stand-in for SQL-DMO, SQL Server's management objects (COM). It lists the instances, databases and
// tables of the SQL Server stand-in's data folder (see SqlClient.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using Mono.Data.Sqlite;

namespace SQLDMO
{
	/// <summary>A list of names, numbered from 1.</summary>
	public class NameList
	{
		readonly List<string> names;
		public NameList(List<string> names) { this.names = names; }
		public int Count { get { return names.Count; } }
		public string Item(int index) { return names[index - 1]; }

		/// <summary>The instance folders of the data folder.</summary>
		internal static List<string> Instances()
		{
			List<string> instances = new List<string>();
			if (Directory.Exists(SqlConnection.DataFolder))
			{
				foreach (string sFolder in Directory.GetDirectories(SqlConnection.DataFolder))
				{
					instances.Add(Path.GetFileName(sFolder));
				}
			}
			instances.Sort(StringComparer.OrdinalIgnoreCase);
			return instances;
		}
	}

	public class SQLServer2
	{
		public string Name { get; set; }
		public bool LoginSecure { get; set; }
		public Databases Databases { get; private set; }

		/// <summary>
		/// Login and password are ignored here, and LoginSecure has no effect; SQL-DMO's Connect
		/// signs in with them.
		/// </summary>
		public void Connect(string serverName, string login, string password)
		{
			Databases = new Databases(SqlConnection.InstanceFolder(serverName));
		}

		public void DisConnect()
		{
			Databases = null;
		}

		/// <summary>
		/// serverName is ignored: this stub always lists the local data folder's instances, where
		/// SQL-DMO lists the instances installed on the named server.
		/// </summary>
		public NameList ListInstalledInstances(string serverName)
		{
			return new NameList(NameList.Instances());
		}
	}

	public class SQLServer2Class : SQLServer2
	{
	}

	public class Application
	{
		/// <summary>The network browse: this machine's instances, as MACHINE\INSTANCE.</summary>
		public NameList ListAvailableSQLServers()
		{
			List<string> servers = NameList.Instances().ConvertAll(s => Environment.MachineName + "\\" + s);
			return new NameList(servers);
		}
	}

	public class ApplicationClass : Application
	{
	}

	public class Databases : IEnumerable
	{
		readonly List<Database> databases = new List<Database>();

		internal Databases(string sInstanceFolder)
		{
			string[] files = Directory.GetFiles(sInstanceFolder, "*.db");
			Array.Sort(files, StringComparer.OrdinalIgnoreCase);
			foreach (string sFile in files)
			{
				databases.Add(new Database(sFile));
			}
		}

		public int Count { get { return databases.Count; } }
		public IEnumerator GetEnumerator() { return databases.GetEnumerator(); }
	}

	public class Database
	{
		readonly string file;
		internal Database(string file) { this.file = file; }
		public string Name { get { return Path.GetFileNameWithoutExtension(file); } }

		public Tables Tables
		{
			get
			{
				List<Table> tables = new List<Table>();
				using (SqliteConnection connection = new SqliteConnection("Data Source=" + file))
				{
					connection.Open();
					using (SqliteCommand command = new SqliteCommand("select name from sqlite_master where type = 'table' order by name", connection))
					using (SqliteDataReader reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							tables.Add(new Table { Name = reader.GetString(0) });
						}
					}
				}
				return new Tables(tables);
			}
		}
	}

	public class Tables : IEnumerable
	{
		readonly List<Table> tables;
		internal Tables(List<Table> tables) { this.tables = tables; }
		public IEnumerator GetEnumerator() { return tables.GetEnumerator(); }
	}

	public class Table
	{
		public string Name { get; internal set; }
	}
}
