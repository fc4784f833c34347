/*
 * Decides which modules to fetch and installs them. On first use the single instance loads module
 * records from SQLite, seeding them from a JSON file when the table is empty, and registers
 * modules found in the dev and add-on folders. SetData hands in the API list; LoadFiles compares
 * it with stored modules and chunk progress and downloads what is new or changed through
 * OperatorFacade. When nothing is due it restarts through runner.exe; otherwise it deletes stale
 * files, unpacks downloaded zips into the lib and dev folders, reloads records and loads add-ons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using skill.adept.bridge;
namespace skill.adept
{
	internal class ModuleFacade
	{
		private static readonly ModuleFacade _instance;

		/// <summary>
		/// Module rows from SQLite, reloaded by GetVersions and ExportFiles and compared with _api
		/// to pick downloads.
		/// </summary>
		private List<AdpModule> _database;

		/// <summary>
		/// Module list from the API, set by SetData; it stays empty until then.
		/// </summary>
		private List<AdpModule> _api;

		/// <summary>
		/// Chunk progress rows, refreshed only when LoadFiles is called with checkDb true.
		/// </summary>
		private List<AdpModule> _chunks;

		private DtoModuleCollection _versions;

		private bool _corruptedFile;

		public DtoModuleCollection Versions
		{
			get
			{
				// The list is built once and only appended to. Each read walks _database and adds
				// a module whose file exists under DataPath, unless an entry with the same name
				// and type is already present. The first stored module is added while the list is
				// empty, even without a file. With A (no file), B (file) and C (no file), the
				// result holds A and B.
				if (_versions == null)
				{
					_versions = new DtoModuleCollection
					{
						modules = new List<DtoModule>()
					};
				}
				if (_database != null)
				{
					_database.ForEach(delegate(AdpModule item)
					{
						if (_versions.modules.Count == 0)
						{
							DtoModule dtoModule = new DtoModule();
							dtoModule.name = item.name;
							dtoModule.localVersion = item.version;
							dtoModule.branch = item.Branch;
							dtoModule.flagged = item.Flagged;
							dtoModule.type = item.Type;
							_versions.modules.Add(dtoModule);
						}
						if (new FileInfo(ConfigFacade.GetInstance().DataPath + "/" + item.name).Exists)
						{
							IEnumerable<DtoModule> source = _versions.modules.Where((DtoModule x) => x.name == item.name && x.type == item.Type);
							if (source.Count() != 0)
							{
								return;
							}
							DtoModule dtoModule2 = new DtoModule();
							dtoModule2.name = item.name;
							dtoModule2.localVersion = item.version;
							dtoModule2.branch = item.Branch;
							dtoModule2.flagged = item.Flagged;
							dtoModule2.type = item.Type;
							_versions.modules.Add(dtoModule2);
						}
					});
				}
				return _versions;
			}
		}

		static ModuleFacade()
		{
			_instance = new ModuleFacade();
		}

		private ModuleFacade()
		{
			Load();
		}

		public static ModuleFacade GetInstance()
		{
			return _instance;
		}

		private void Load()
		{
			_api = new List<AdpModule>();
			_database = new List<AdpModule>();
			NlogFacade.GetInstance().Logger(LogLevel.Debug, "ModuleFacade: Loading modules", TraceEventType.Information);
			// GetVersions must come first because it fills _database and sets IsFirstTime before
			// the folder modules are registered.
			GetVersions();
			InitModulesFromFolder(ConfigFacade.GetInstance().DevPath);
			InitModulesFromFolder(ConfigFacade.GetInstance().AddOnPath);
		}

		public void SetData(List<AdpModule> content)
		{
			NlogFacade.GetInstance().Logger(LogLevel.Debug, "ModuleFacade: Parse module from api", TraceEventType.Information);
			_api = content;
			// Clearing IsFirstTime makes LoadFiles compare against stored versions instead of
			// taking the whole API list.
			ConfigFacade.GetInstance().IsFirstTime = false;
			LoadFiles(checkDb: true);
		}

		private void GetChunks()
		{
			_chunks = DaoSQLite.GetInstance().GetChunks();
		}

		private void GetVersions()
		{
			_database = DaoSQLite.GetInstance().GetModules();
			// IsFirstTime is recomputed on every call from whether the module table is empty; the
			// JSON file is read only then.
			ConfigFacade.GetInstance().IsFirstTime = _database.Count == 0;
			if (_database.Count != 0)
			{
				return;
			}
			try
			{
				NlogFacade.GetInstance().Logger(LogLevel.Debug, "ModuleFacade: Parse module from file", TraceEventType.Information);
				using FileStream stream = new FileStream(ConfigFacade.GetInstance().JsonFilePath, FileMode.Open, FileAccess.Read);
				StreamReader streamReader = new StreamReader(stream);
				try
				{
					string value = streamReader.ReadToEnd();
					// A JSON null yields an empty list. Each parsed module is saved with a chunk
					// row of lastchunk 0 and chunkNumber equal to its chunks, so LoadFiles later
					// starts it at chunk 1.
					_database = (JsonConvert.DeserializeObject<List<AdpModule>>(value) ?? new List<AdpModule>());
					_database.ForEach(delegate(AdpModule item)
					{
						DaoSQLite.GetInstance().SaveModule(item);
					});
					_database.ForEach(delegate(AdpModule item)
					{
						DaoSQLite.GetInstance().SaveChunk(new AdpChunk
						{
							bundle = item.name,
							totalChunks = item.chunks,
							chunk = 0,
							Type = item.Type
						});
					});
				}
				finally
				{
					streamReader.Dispose();
				}
			}
			catch (Exception ex)
			{
				// A missing file or bad JSON is only logged, and _database keeps whatever it held
				// when the exception was thrown.
				NlogFacade.GetInstance().Logger(LogLevel.Error, "ModuleFacade: " + ex.Message, TraceEventType.Error);
			}
		}

		public void LoadFiles(bool checkDb)
		{
			if (_corruptedFile)
			{
				GetVersions();
			}
			if (checkDb)
			{
				GetChunks();
			}
			List<AdpModule> toDownload = new List<AdpModule>();
			if (!ConfigFacade.GetInstance().IsFirstTime)
			{
				// A non-Dev module is due when no stored module matches its name and type or its
				// version differs. A Dev module is due only while it has no chunk row, so a
				// version change alone does not fetch it again.
				_api.ForEach(delegate(AdpModule item)
				{
					AdpModule stored = _database.FirstOrDefault((AdpModule x) => x.name == item.name && x.Type == item.Type);
					if (item.Type != "Dev")
					{
						if (stored == null || item.version != stored.version)
						{
							toDownload.Add(item);
						}
					}
					else if (_chunks.FirstOrDefault((AdpModule x) => x.name == item.name && x.Type == item.Type) == null)
					{
						toDownload.Add(item);
					}
				});
			}
			else
			{
				// On a first run the API list itself is used, so every module is due.
				toDownload = _api;
			}
			if (toDownload.Count == 0)
			{
				// With nothing to download, a first argument of --noupdate or --safeupdate just
				// returns. Otherwise OperatorFacade.KillProcess runs, runner.exe is started from
				// the application folder, and this process exits.
				if (Environment.GetCommandLineArgs().Length > 1 && (Environment.GetCommandLineArgs()[1] == "--noupdate" || Environment.GetCommandLineArgs()[1] == "--safeupdate"))
				{
					return;
				}
				OperatorFacade.GetInstance().KillProcess();
				OperatorFacade.GetInstance().RunProcess(AppDomain.CurrentDomain.BaseDirectory, "runner.exe");
				Environment.Exit(0);
				return;
			}
			toDownload.ForEach(delegate(AdpModule item)
			{
				Thread.Sleep(1);
				// A module whose LastChunk equals its chunks is complete and skipped. Otherwise
				// the download resumes after the last received chunk: LastChunk 2 of 5 starts at
				// 3, and a module with no chunk row starts at 1.
				AdpModule received = _chunks.FirstOrDefault((AdpModule x) => x.name == item.name && x.Type == item.Type);
				if (received != null && received.LastChunk == item.chunks)
				{
					return;
				}
				int chunk = (received == null) ? 1 : (received.LastChunk + 1);
				using OperatorFacade operatorFacade = new OperatorFacade(chunk);
				ModuleBase failure = operatorFacade.Do(item);
				// A failure shows a message box and exits the process, so later modules are not
				// attempted.
				if (failure != null)
				{
					MessageBox.Show("Error to download " + item.name + " | error: " + failure.cause, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					Environment.Exit(0);
				}
			});
			// This branch copies the JSON file to JsonNewPath, which makes CopyTo throw
			// IOException if that file already exists. It then saves the stored modules again and
			// writes each chunk row with lastchunk equal to its count, marking it complete, before
			// LoadFiles reruns with the chunk list already in memory.
			if (_corruptedFile)
			{
				if (_api == null)
				{
					NlogFacade.GetInstance().Logger(LogLevel.Error, "ModuleFacade: API ERROR! Returt to old file!", TraceEventType.Error);
				}
				Thread.Sleep(1);
				new FileInfo(ConfigFacade.GetInstance().JsonFilePath).CopyTo(ConfigFacade.GetInstance().JsonNewPath);
				_database.ForEach(delegate(AdpModule item)
				{
					DaoSQLite.GetInstance().SaveModule(item);
				});
				_chunks.ForEach(delegate(AdpModule item)
				{
					DaoSQLite.GetInstance().SaveChunk(new AdpChunk
					{
						bundle = item.name,
						totalChunks = item.chunks,
						chunk = item.chunks,
						Type = item.Type
					});
				});
				LoadFiles(checkDb: false);
			}
			else
			{
				// Stale files are deleted before zips are unpacked, and GetVersions reloads
				// _database from the rows ExportFiles saved before add-ons load.
				DaoSQLite.GetInstance().VacuumDb();
				RemoveFiles();
				ExportFiles();
				NlogFacade.GetInstance().Logger(LogLevel.Debug, "ModuleFacade: Starting to save info", TraceEventType.Information);
				GetVersions();
				InitAddOns();
			}
		}

		private void RemoveFiles()
		{
			NlogFacade.GetInstance().Logger(LogLevel.Debug, "ModuleFacade: Starting to include new modules", TraceEventType.Information);
			// When the API lists one name more than once, all files named name.* in the last
			// entry's Path are deleted, whatever their extension.
			List<IGrouping<string, AdpModule>> groups = (from item in _api
				group item by item.name).ToList();
			groups.ForEach(delegate(IGrouping<string, AdpModule> group)
			{
				if (group.Count() > 1)
				{
					string[] files = Directory.GetFiles(group.Last().Path, group.Last().name + ".*");
					foreach (string path in files)
					{
						File.Delete(path);
					}
				}
			});
			// An API module whose dll is missing from the folder listing has its dll deleted under
			// its own Path, and its js too for Dev; File.Delete does not throw for an absent file.
			List<string> moduleListFromFolder = OperatorFacade.GetInstance().GetModuleListFromFolder();
			(from item in _api
				where !moduleListFromFolder.Contains(item.name + ".dll")
				select item).ToList().ForEach(delegate(AdpModule item)
			{
				NlogFacade.GetInstance().Logger(LogLevel.Debug, "ModuleFacade: include the module " + item.name, TraceEventType.Information);
				File.Delete(item.Path + "/" + item.name + ".dll");
				if (item.Type == "Dev")
				{
					File.Delete(item.Path + "/" + item.name + ".js");
				}
			});
			GetVersions();
			// Stored Lib modules that the API no longer offers are handled two ways: without a dll
			// in the listing the file is deleted, and with one the database row is removed.
			List<AdpModule> missingLibs = (from item in _database
				where !moduleListFromFolder.Contains(item.name + ".dll")
				where item.Type == "Lib"
				where !_api.Any((AdpModule x) => x.name == item.name && x.Type == item.Type)
				select item).ToList();
			missingLibs.ForEach(delegate(AdpModule item)
			{
				File.Delete(item.Path + "/" + item.name + ".dll");
			});
			List<AdpModule> foundLibs = _database.Where((AdpModule item) => moduleListFromFolder.Contains(item.name + ".dll") && item.Type == "Lib" && !_api.Any((AdpModule x) => x.name == item.name && x.Type == item.Type)).ToList();
			foundLibs.ForEach(delegate(AdpModule item)
			{
				DaoSQLite.GetInstance().DeleteModule(item);
			});
		}

		public void ExportFiles()
		{
			NlogFacade.GetInstance().Logger(LogLevel.Debug, "ModuleFacade: Starting to extract files [1/2]" + ConfigFacade.GetInstance().DataPath, TraceEventType.Information);
			// Each zip in DataPath is unpacked on its own; an archive with no dll, js or ejs entry
			// is left in place.
			string[] files = Directory.GetFiles(ConfigFacade.GetInstance().DataPath + "/", "*.zip");
			foreach (string path in files)
			{
				try
				{
					using ZipArchive zipArchive = ZipFile.Open(new FileInfo(path).FullName, ZipArchiveMode.Read);
					NlogFacade.GetInstance().Logger(LogLevel.Debug, "ModuleFacade: Starting to extract file [2/2]" + zipArchive.Entries.First().Name, TraceEventType.Information);
					// Only the first matching payload entry is extracted. SingleOrDefault throws
					// when two json entries exist, and Entries.First in the log line throws on an
					// empty archive; both cases land in the general catch.
					ZipArchiveEntry zipArchiveEntry = zipArchive.Entries.FirstOrDefault((ZipArchiveEntry zip) => new FileInfo(zip.Name).Extension == ".dll" || new FileInfo(zip.Name).Extension == ".js" || new FileInfo(zip.Name).Extension == ".ejs");
					ZipArchiveEntry descriptorEntry = zipArchive.Entries.SingleOrDefault((ZipArchiveEntry zip) => new FileInfo(zip.Name).Extension == ".json");
					if (zipArchiveEntry == null)
					{
						continue;
					}
					AdpModule item = null;
					if (descriptorEntry != null)
					{
						using StreamReader streamReader = new StreamReader(descriptorEntry.Open());
						string value = streamReader.ReadToEnd();
						item = JsonConvert.DeserializeObject<AdpModule>(value);
						NlogFacade.GetInstance().Logger(LogLevel.Debug, "ModuleFacade: Starting to SaveModule" + item.name, TraceEventType.Information);
						DaoSQLite.GetInstance().SaveModule(item);
					}
					string name = zipArchiveEntry.Name;
					string target = ConfigFacade.GetInstance().DevPath + "/" + name;
					// Names containing .dll go to LibPath and all others to DevPath, so report.ejs
					// lands at DevPath/report.ejs.
					if (zipArchiveEntry.Name.Contains(".dll"))
					{
						target = ConfigFacade.GetInstance().LibPath + "/" + name;
					}
					NlogFacade.GetInstance().Logger(LogLevel.Debug, "ModuleFacade: Starting to extractString " + target, TraceEventType.Information);
					zipArchiveEntry.ExtractToFile(target, overwrite: true);
					// An ejs payload is copied to the same name with .js and the ejs file is
					// removed, so report.ejs ends up as report.js.
					if (zipArchiveEntry.Name.Contains("ejs"))
					{
						string script = target.Replace(".ejs", ".js");
						NlogFacade.GetInstance().Logger(LogLevel.Debug, "ModuleFacade: Starting to extractString " + script, TraceEventType.Information);
						File.Copy(target, script, overwrite: true);
						File.Delete(target);
					}
					if (_corruptedFile)
					{
						File.Delete(path);
						continue;
					}
					// A chunk row for the zip's base name with both counts at 0 records the bundle
					// as received. The type falls back to Dev without a descriptor, and Replace
					// drops every occurrence of .zip in the name.
					DaoSQLite.GetInstance().SaveChunk(new AdpChunk
					{
						bundle = new FileInfo(path).Name.Replace(".zip", ""),
						totalChunks = 0,
						chunk = 0,
						Type = item?.Type ?? "Dev"
					});
				}
				catch (InvalidDataException ex)
				{
					// Both handlers record the bundle with lastchunk 0 of 1, delete the zip, show
					// the error and rerun LoadFiles with the chunk list already in memory.
					DaoSQLite.GetInstance().SaveChunk(new AdpChunk
					{
						bundle = new FileInfo(path).Name.Replace(".zip", ""),
						totalChunks = 1,
						chunk = 0,
						Type = "Dev"
					});
					File.Delete(path);
					MessageBox.Show(ex.Message);
					LoadFiles(checkDb: false);
				}
				catch (Exception ex)
				{
					DaoSQLite.GetInstance().SaveChunk(new AdpChunk
					{
						bundle = new FileInfo(path).Name.Replace(".zip", ""),
						totalChunks = 1,
						chunk = 0,
						Type = "Dev"
					});
					File.Delete(path);
					MessageBox.Show(ex.Message);
					LoadFiles(checkDb: false);
				}
			}
			// Refreshes _database with the modules saved from descriptors.
			_database = DaoSQLite.GetInstance().GetModules();
		}

		private void InitModulesFromFolder(string folder)
		{
			NlogFacade.GetInstance().Logger(LogLevel.Debug, "ModuleFacade: Populate module data from " + folder, TraceEventType.Information);
			string modulePath = ConfigFacade.GetInstance().DataPath + "/";
			List<string> moduleListFromFolder = OperatorFacade.GetInstance().GetModuleListFromFolder();
			moduleListFromFolder.ForEach(delegate(string item)
			{
				if (item.EndsWith(".dll"))
				{
					// productInstance is true when a json with the dll's base name sits in
					// DataPath; the bridge library itself is skipped.
					bool productInstance = new FileInfo(modulePath + item.Replace(".dll", ".json")).Exists;
					if (item.Replace(".dll", ".json") != "skill.adept.bridge.json")
					{
						// AddOnPath is checked first, so a folder equal to both AddOnPath and
						// DevPath counts as ADDON; any other folder counts as LIB.
						EAdpMode eAdpMode = EAdpMode.ADDON;
						if (ConfigFacade.GetInstance().AddOnPath != folder)
						{
							eAdpMode = ((ConfigFacade.GetInstance().DevPath != folder) ? EAdpMode.LIB : EAdpMode.DEV);
						}
						// Folder and file name are joined with no separator, so folder must end
						// with one.
						OperatorFacade.GetInstance().ParseModuleFromBinAndSave(folder + item, productInstance, eAdpMode);
					}
				}
			});
		}

		/// <summary>
		/// Add-on loading is handed to LogMessageParser once files are exported and versions are
		/// reloaded.
		/// </summary>
		public void InitAddOns()
		{
			LogMessageParser.GetInstance().LoadAddOn();
		}
	}
}
