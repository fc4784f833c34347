/*
 * Keeps the application's local SQLite store. One instance, built on first use, runs the embedded
 * schema script and then offers save, read and delete calls for licenses, environment, modules,
 * download chunks and proxy settings. Every call opens its own DbConnection, sets the command
 * text, binds values by parameter name where needed, runs it and closes the connection, so no
 * connection stays open between calls. Readers map columns by name into bridge data objects, and
 * the single-row reads return a default-constructed object when no row exists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using System.Text;
using skill.adept.bridge;
namespace skill.adept
{
	internal class DaoSQLite
	{
		private static readonly DaoSQLite _instance;

		/// <summary>
		/// Built once in Start and reused by every method; it points at adept.sql3 inside
		/// ConfigFacade's DataPath.
		/// </summary>
		private string _connectionString;

		/// <summary>
		/// Set on the first VacuumDb call and never cleared, so VACUUM runs at most once per
		/// process.
		/// </summary>
		private bool _doVaccum;

		/// <summary>
		/// Runs once, before the class is first touched, so the schema script executes a single
		/// time per process; an exception here surfaces as a TypeInitializationException on every
		/// later use of the class.
		/// </summary>
		static DaoSQLite()
		{
			_instance = new DaoSQLite();
		}

		private DaoSQLite()
		{
			Start();
		}

		public static DaoSQLite GetInstance()
		{
			return _instance;
		}

		private List<string> GetDbScript()
		{
			List<string> list = new List<string>();
			// Each line read here becomes one command in Start, so every schema statement must fit
			// on a single line. If the entry assembly or the resource is missing, null reaches the
			// StreamReader constructor, which throws ArgumentNullException.
			StreamReader streamReader = new StreamReader(Assembly.GetEntryAssembly()?.GetManifestResourceStream("skill.adept.startup.db-file.sql"));
			string text = streamReader.ReadLine();
			while (text != null)
			{
				list.Add(text);
				text = streamReader.ReadLine();
			}
			streamReader.Close();
			streamReader.Dispose();
			return list;
		}

		private void Start()
		{
			// The folder must exist before the first open can create the database file;
			// CreateDirectory does nothing when it is already there.
			Directory.CreateDirectory(ConfigFacade.GetInstance().DataPath);
			_connectionString = "Data Source=" + ConfigFacade.GetInstance().DataPath + "/adept.sql3;Version=3;PRAGMA foreign_keys = false;";
			List<string> dbScript = GetDbScript();
			// One connection serves the whole script; it opens on the first ExecuteNonQuery, and
			// the lines run in file order.
			DbConnection dbConnection = new DbConnection(_connectionString);
			dbScript.ForEach(delegate(string item)
			{
				dbConnection.Command.CommandText = item;
				dbConnection.ExecuteNonQuery();
			});
			dbConnection.CloseConnection();
		}

		public void VacuumDb()
		{
			if (_doVaccum)
			{
				return;
			}
			_doVaccum = true;
			DbConnection dbConnection = new DbConnection(_connectionString);
			dbConnection.Command.CommandText = "VACUUM;";
			dbConnection.ExecuteNonQuery();
			dbConnection.CloseConnection();
		}

		public void CleanLicense()
		{
			DbConnection dbConnection = new DbConnection(_connectionString);
			dbConnection.Command.CommandText = "DELETE FROM License";
			dbConnection.ExecuteNonQuery();
			dbConnection.CloseConnection();
		}

		public void SaveLicense(List<AdpLicense> data)
		{
			// Each license gets its own connection; INSERT OR REPLACE overwrites a row that
			// collides on a unique key of License instead of failing.
			data.ForEach(delegate(AdpLicense item)
			{
				DbConnection dbConnection = new DbConnection(_connectionString);
				dbConnection.Command.CommandText = "INSERT OR REPLACE INTO License (\"name\",\"type\",\"desc\") VALUES (@NAME,@TYPE,@DESC)";
				// BindValues pairs names with values by position: module goes to name, type to
				// type, Description to desc.
				dbConnection.Command.BindValues(new string[3] { "NAME", "TYPE", "DESC" }, item.module, item.type, item.Description);
				dbConnection.ExecuteNonQuery();
				dbConnection.CloseConnection();
			});
		}

		public List<AdpLicense> GetLicenses()
		{
			DbConnection dbConnection = new DbConnection(_connectionString);
			dbConnection.Command.CommandText = "SELECT * FROM License";
			SQLiteDataReader reader = dbConnection.GetReader();
			List<AdpLicense> list = new List<AdpLicense>();
			while (reader.Read())
			{
				// Only the name and desc columns are mapped, so type keeps its default on the
				// returned objects.
				AdpLicense adpLicense = new AdpLicense
				{
					module = reader["name"].ToString()
				};
				adpLicense.Description = reader["desc"].ToString();
				list.Add(adpLicense);
			}
			reader.Close();
			reader.Dispose();
			dbConnection.CloseConnection();
			return list;
		}

		public void SaveEnvironment(AdpEnvironment data)
		{
			DbConnection dbConnection = new DbConnection(_connectionString);
			dbConnection.Command.CommandText = "INSERT OR REPLACE INTO Environment (\"id\",\"code\",\"value\") VALUES (@ID,@CODE,@VALUE)";
			dbConnection.Command.BindValues(new string[3] { "ID", "CODE", "VALUE" }, data.Id, data.Code, data.Value);
			dbConnection.ExecuteNonQuery();
			dbConnection.CloseConnection();
		}

		public AdpEnvironment GetEnvironment()
		{
			DbConnection dbConnection = new DbConnection(_connectionString);
			// Takes the row with the highest id; with an empty table the loop never runs and the
			// default AdpEnvironment is returned.
			dbConnection.Command.CommandText = "SELECT * FROM Environment order by id desc LIMIT 1";
			SQLiteDataReader reader = dbConnection.GetReader();
			AdpEnvironment result = new AdpEnvironment();
			while (reader.Read())
			{
				// code must hold integer text, and value is read as text and turned back into
				// UTF-8 bytes.
				result = new AdpEnvironment
				{
					Id = Convert.ToInt32(reader["id"]),
					Code = int.Parse(reader["code"].ToString()),
					Value = Encoding.UTF8.GetBytes(reader["value"].ToString())
				};
			}
			reader.Close();
			reader.Dispose();
			dbConnection.CloseConnection();
			return result;
		}

		public void SaveModule(AdpModule data)
		{
			DbConnection dbConnection = new DbConnection(_connectionString);
			dbConnection.Command.CommandText = "INSERT OR REPLACE INTO Module (\"name\",\"path\",\"version\",\"branch\",\"chunks\",\"flagged\",\"type\") VALUES (@NAME,@PATH,@VERSION,@BRANCH,@CHUNKS,@FLAGGED,@TYPE)";
			// The seven names bind to the seven values in order.
			dbConnection.Command.BindValues(new string[7] { "NAME", "PATH", "VERSION", "BRANCH", "CHUNKS", "FLAGGED", "TYPE" }, data.name, data.Path, data.version, data.Branch, data.chunks, data.Flagged, data.Type);
			dbConnection.ExecuteNonQuery();
			dbConnection.CloseConnection();
		}

		public void DeleteModule(AdpModule data)
		{
			DbConnection dbConnection = new DbConnection(_connectionString);
			// Both name and path must match, so a module of the same name under another path keeps
			// its row.
			dbConnection.Command.CommandText = "DELETE FROM Module WHERE name = @NAME AND path = @PATH";
			dbConnection.Command.BindValues(new string[2] { "NAME", "PATH" }, data.name, data.Path);
			dbConnection.ExecuteNonQuery();
			dbConnection.CloseConnection();
		}

		public List<AdpModule> GetModules()
		{
			DbConnection dbConnection = new DbConnection(_connectionString);
			dbConnection.Command.CommandText = "SELECT * FROM Module";
			SQLiteDataReader reader = dbConnection.GetReader();
			List<AdpModule> list = new List<AdpModule>();
			while (reader.Read())
			{
				AdpModule adpModule = new AdpModule
				{
					name = reader["name"].ToString(),
					Path = reader["path"].ToString(),
					version = reader["version"].ToString(),
					Branch = reader["branch"].ToString()
				};
				// chunks must hold an integer; a NULL column gives int.Parse an empty string, and
				// it throws FormatException.
				adpModule.chunks = int.Parse(reader["chunks"].ToString());
				string flagged = reader["flagged"].ToString();
				// An empty or NULL flagged column leaves Flagged at the AdpModule default.
				if (!string.IsNullOrEmpty(flagged))
				{
					adpModule.Flagged = flagged;
				}
				adpModule.Type = reader["type"].ToString();
				list.Add(adpModule);
			}
			reader.Close();
			reader.Dispose();
			dbConnection.CloseConnection();
			return list;
		}

		public void SaveChunk(AdpChunk data)
		{
			DbConnection dbConnection = new DbConnection(_connectionString);
			dbConnection.Command.CommandText = "INSERT OR REPLACE INTO Chunk (\"bundle\",\"chunkNumber\",\"lastchunk\",\"type\") VALUES (@BUNDLE,@CHUNK_NUMBER,@LAST_CHUNK,@TYPE)";
			// The mapping runs crosswise: totalChunks goes to chunkNumber and chunk goes to
			// lastchunk. GetChunks reads them back into chunks and LastChunk, so totalChunks 5
			// with chunk 0 returns as chunks 5, LastChunk 0.
			dbConnection.Command.BindValues(new string[4] { "BUNDLE", "CHUNK_NUMBER", "LAST_CHUNK", "TYPE" }, data.bundle, data.totalChunks, data.chunk, data.Type);
			dbConnection.ExecuteNonQuery();
			dbConnection.CloseConnection();
		}

		/// <summary>
		/// Chunk rows come back as AdpModule objects, which is how ModuleFacade compares received
		/// chunks with expected ones.
		/// </summary>
		public List<AdpModule> GetChunks()
		{
			DbConnection dbConnection = new DbConnection(_connectionString);
			dbConnection.Command.CommandText = "SELECT * FROM Chunk";
			SQLiteDataReader reader = dbConnection.GetReader();
			List<AdpModule> list = new List<AdpModule>();
			while (reader.Read())
			{
				list.Add(new AdpModule
				{
					name = reader["bundle"].ToString(),
					chunks = Convert.ToInt32(reader["chunkNumber"]),
					LastChunk = Convert.ToInt32(reader["lastchunk"]),
					Type = reader["type"].ToString()
				});
			}
			reader.Close();
			reader.Dispose();
			dbConnection.CloseConnection();
			return list;
		}

		public int GetStartChunk(string bundle)
		{
			DbConnection dbConnection = new DbConnection(_connectionString);
			dbConnection.Command.CommandText = "SELECT lastchunk FROM Chunk Where bundle = @BUNDLE";
			dbConnection.Command.BindValues(new string[1] { "BUNDLE" }, bundle);
			SQLiteDataReader reader = dbConnection.GetReader();
			// Starts at 1 when the bundle has no row; otherwise the last row read sets it to
			// lastchunk + 1, so lastchunk 3 gives 4.
			int result = 1;
			while (reader.Read())
			{
				result = int.Parse(reader["lastchunk"].ToString()) + 1;
			}
			reader.Close();
			reader.Dispose();
			dbConnection.CloseConnection();
			return result;
		}

		public StringBuilder GetFileContent(string bundle)
		{
			DbConnection dbConnection = new DbConnection(_connectionString);
			dbConnection.Command.CommandText = "SELECT chunk, content FROM Chunk WHERE bundle = @BUNDLE";
			dbConnection.Command.BindValues(new string[1] { "BUNDLE" }, bundle);
			SQLiteDataReader reader = dbConnection.GetReader();
			StringBuilder stringBuilder = new StringBuilder();
			// Appends the UTF-8 text of each matching row's content in reader order; a bundle with
			// no rows yields an empty builder.
			while (reader.Read())
			{
				try
				{
					stringBuilder.Append(Encoding.UTF8.GetString(reader.GetStream(reader.GetOrdinal("content")).ConvertToBytes()));
				}
				catch (Exception)
				{
					throw;
				}
			}
			reader.Close();
			reader.Dispose();
			dbConnection.CloseConnection();
			return stringBuilder;
		}

		public void SaveProxy(AdpProxy data)
		{
			DbConnection dbConnection = new DbConnection(_connectionString);
			dbConnection.Command.CommandText = "INSERT OR REPLACE INTO Proxy (\"automaticProxy\",\"automaticProxyAddress\",\"manualProxy\",\"manualProxyAddress\",\"manualProxyPort\",\"credentialsEnable\",\"credentialsEncodeFto\") VALUES (@AP,@APA,@MP,@MPA,@MPO,@CE,@PL)";
			// The short parameter names map as follows: MPA takes Server, MPO takes Port and PL
			// takes CredentialsEncodeFto.
			dbConnection.Command.BindValues(new string[7] { "AP", "APA", "MP", "MPA", "MPO", "CE", "PL" }, data.AutomaticProxy, data.AutomaticProxyAddress, data.ManualProxy, data.Server, data.Port, data.CredentialsEnable, data.CredentialsEncodeFto);
			dbConnection.ExecuteNonQuery();
			dbConnection.CloseConnection();
		}

		public AdpProxy GetProxy()
		{
			DbConnection dbConnection = new DbConnection(_connectionString);
			// LIMIT 1 with no ORDER BY reads whichever row SQLite returns first; an empty table
			// yields a default AdpProxy, never null.
			dbConnection.Command.CommandText = "SELECT * FROM Proxy LIMIT 1";
			SQLiteDataReader reader = dbConnection.GetReader();
			AdpProxy result = new AdpProxy();
			while (reader.Read())
			{
				result = new AdpProxy
				{
					AutomaticProxy = int.Parse(reader["automaticProxy"].ToString()),
					AutomaticProxyAddress = reader["automaticProxyAddress"].ToString(),
					ManualProxy = int.Parse(reader["manualProxy"].ToString()),
					Server = reader["manualProxyAddress"].ToString(),
					Port = reader["manualProxyPort"].ToString(),
					CredentialsEnable = int.Parse(reader["credentialsEnable"].ToString()),
					CredentialsEncodeFto = reader["credentialsEncodeFto"].ToString()
				};
			}
			reader.Close();
			reader.Dispose();
			dbConnection.CloseConnection();
			return result;
		}
	}
}
