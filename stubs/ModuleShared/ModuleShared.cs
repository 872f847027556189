// Stand-in for AMP's plug-in SDK (ModuleShared). AMP and its SDK are the maker's and no registry serves them:
// only the members that AnalyticsPlugin uses, written from its calls. The host's part is in HostServices.cs.
using System.Linq.Expressions;
using System.Net;
using SQLite;

namespace ModuleShared {
	public abstract class AMPPlugin {
		public abstract void Init(out WebMethodsBase? APIMethods);
		public virtual bool HasFrontendContent { get => false; }
		public virtual IEnumerable<SettingStore>? SettingStores => null;
	}

	public interface IUpdateInterval {
		void Tick(object? sender, EventArgs e);
	}

	public abstract class WebMethodsBase { }

	public abstract class SettingStore { }

	public abstract class SettingSectionStore { }

	// What AMP's web panel shows for a setting; the panel is not rebuilt here.
	[AttributeUsage(AttributeTargets.Field)]
	public class WebSettingAttribute : Attribute {
		public WebSettingAttribute(string name, string description, bool hidden = false, string placeholder = "", string pattern = "", string prefix = "", bool multiline = false, string group = "", string suffix = "", string note = "", object? options = null, int category = 0) { }
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class RequiresFeaturesAttribute : Attribute {
		public RequiresFeaturesAttribute(LicenceFeatures features) { }
	}

	public enum LicenceFeatures { AdvancedModuleFunctionality }

	public interface IAMPInstanceInfo {
		bool HasFeature(LicenceFeatures feature);
	}

	public interface ILogger {
		void Info(string message);
	}

	public interface IConfigSerializer {
		T Load<T>() where T : new();
	}

	public enum ApplicationState { Stopped, Starting, Running, Stopping }

	public interface IApplicationWrapper {
		ApplicationState State { get; }
		int GetCPUUsage();
		int GetRAMUsage();
	}

	public interface IHasSimpleUserList {
		event EventHandler<UserEventArgs>? UserLeaves;
	}

	public class UserEventArgs : EventArgs {
		public SimpleUser User { get; }

		public UserEventArgs(SimpleUser user) {
			this.User = user;
		}
	}

	public class SimpleUser {
		public string Id { get; set; } = string.Empty;
		public string Name { get; set; } = string.Empty;
		public DateTime JoinTime { get; set; }
		public TimeSpan TimeLoggedIn { get; set; }
		public IPEndPoint? RemoteEndpoint { get; set; }
	}

	public interface IDataStoreProvider {
		void RegisterRecordType<T>() where T : new();
		TableQuery<T> Table<T>() where T : new();
		void Add<T>(T record) where T : new();
		void AddRange<T>(IEnumerable<T> records) where T : new();
		void DeleteRange<T>(Expression<Func<T, bool>> predicate) where T : new();
	}

	public enum TaskState { Running, Completed }

	public class RunningTask {
		public TaskState State { get; private set; } = TaskState.Running;

		public void End(TaskState state, string message) {
			this.State = state;
		}
	}

	public interface IRunningTasksManager {
		RunningTask CreateTask(string name, string description, bool background = false);
	}

	public static class Utilities {
		public static IEnumerable<T> EnumerableFrom<T>(params T[] items) {
			return items;
		}

		public static async Task<bool> DownloadFileWithProgressAsync(string url, string file, RunningTask? runningTask = null, bool useDLMUserAgent = false) {
			try {
				using var client = new HttpClient();
				if (useDLMUserAgent)
					client.DefaultRequestHeaders.UserAgent.ParseAdd("AMP-DLM");
				using var response = await client.GetAsync(url);
				response.EnsureSuccessStatusCode();
				await File.WriteAllBytesAsync(file, await response.Content.ReadAsByteArrayAsync());
				return true;
			} catch (Exception) {
				return false;
			}
		}
	}
}
