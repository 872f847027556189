// The host's side, doing AMP's part for the start (stubs/AmpHost) and the tests: small working services, not AMP's own code.
using System.Linq.Expressions;
using Newtonsoft.Json;
using SQLite;

namespace ModuleShared {
	// AMP's data store: sqlite-net over a file; each record type gets its table when first used.
	public class SQLiteDataStore : IDataStoreProvider {
		private readonly SQLiteConnection db;

		public SQLiteDataStore(string path) {
			this.db = new SQLiteConnection(path);
		}

		public void RegisterRecordType<T>() where T : new() {
			this.db.CreateTable<T>();
		}

		public TableQuery<T> Table<T>() where T : new() {
			this.RegisterRecordType<T>();
			return this.db.Table<T>();
		}

		public void Add<T>(T record) where T : new() {
			this.RegisterRecordType<T>();
			this.db.Insert(record);
		}

		public void AddRange<T>(IEnumerable<T> records) where T : new() {
			this.RegisterRecordType<T>();
			this.db.InsertAll(records);
		}

		public void DeleteRange<T>(Expression<Func<T, bool>> predicate) where T : new() {
			this.Table<T>().Delete(predicate);
		}
	}

	// AMP's config store: the settings from a JSON file when there is one, else their defaults.
	public class JsonConfigSerializer : IConfigSerializer {
		private readonly string path;

		public JsonConfigSerializer(string path) {
			this.path = path;
		}

		public T Load<T>() where T : new() {
			return File.Exists(this.path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(this.path))! : new T();
		}
	}

	public class ConsoleLogger : ILogger {
		public void Info(string message) {
			Console.Error.WriteLine($"[Info] {message}");
		}
	}

	public class RunningTasksManager : IRunningTasksManager {
		public RunningTask CreateTask(string name, string description, bool background = false) {
			return new RunningTask();
		}
	}

	// AMP's licence: it always refuses, and nothing makes it pass.
	public class LicenceInfo : IAMPInstanceInfo {
		public bool HasFeature(LicenceFeatures feature) {
			return false;
		}
	}

	// The game server: what it reports is set by its host.
	public class GameServer : IApplicationWrapper, IHasSimpleUserList {
		public ApplicationState State { get; set; }
		public int CPUUsage { get; set; }
		public int RAMUsage { get; set; }
#pragma warning disable CS0067 // AMP raises it; nothing here does
		public event EventHandler<UserEventArgs>? UserLeaves;
#pragma warning restore CS0067

		public int GetCPUUsage() {
			return this.CPUUsage;
		}

		public int GetRAMUsage() {
			return this.RAMUsage;
		}
	}
}
