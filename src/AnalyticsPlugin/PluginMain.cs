/*
 * Plugin entry point that records how long users stay on the server, where they connect from, and
 * periodic resource usage. The constructor stores the injected services. Only when the instance
 * has the advanced module licence feature does it load settings, register the three record tables
 * and purge expired rows; otherwise _settings stays null. Init then either hooks the user-leave
 * event or fills demo data, exposes WebMethods, and starts loading the GeoIP database in the
 * background. Each leave event writes a UserSession whose country comes from that database, and
 * Tick purges hourly and samples CPU, memory and state every 15 minutes.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using ModuleShared;
using System.Collections.Generic;
using System.IO.Compression;
using MaxMind.Db;
using System.IO;

namespace AnalyticsPlugin {
	public class PluginMain : AMPPlugin, IUpdateInterval {
		private const string GeoIPDataFile = "geoip-data.mmdb.gz";
		private readonly Settings _settings;
		private readonly ILogger log;
		private readonly IDataStoreProvider datastore;
		private readonly IRunningTasksManager tasks;
		private readonly IAMPInstanceInfo info;
		private readonly IApplicationWrapper application;
		/// <summary>
		/// Null until SetupGeoIP finishes; while it is null, GetCountryFromIP returns XX.
		/// </summary>
		private Reader? geoip_reader;

		public PluginMain(ILogger log, IConfigSerializer config, IApplicationWrapper application, IDataStoreProvider datastore, IRunningTasksManager tasks, IAMPInstanceInfo info) {
			this.log = log;
			this.datastore = datastore;
			this.tasks = tasks;
			this.info = info;
			this.application = application;
			if (!info.HasFeature(LicenceFeatures.AdvancedModuleFunctionality))
				return;
			this._settings = config.Load<Settings>();
			this.datastore.RegisterRecordType<UserSession>();
			this.datastore.RegisterRecordType<UserAction>();
			this.datastore.RegisterRecordType<MetricsHistory>();
			this.PurgeOldRecords();
		}

		/// <summary>
		/// APIMethods is null when the application has no simple user list. With the licence
		/// feature, leftover demo rows are removed and leave events are recorded. Without it, the
		/// generator replaces every stored session with demo data.
		/// </summary>
		public override void Init(out WebMethodsBase? APIMethods) {
			if (this.application is IHasSimpleUserList simpleUserList) {
				if (info.HasFeature(LicenceFeatures.AdvancedModuleFunctionality)) {
					this.DeleteDemoData();
					simpleUserList.UserLeaves += this.UserList_UserLeaves;
				} else {
					new DemoDataGenerator().PopulateDemoData(datastore);
				}
				APIMethods = new WebMethods(datastore, _settings, info);

				// Not awaited, so Init returns before the database is ready, and sessions recorded
				// before then get XX.
				Task.Run(this.SetupGeoIP);
			} else {
				APIMethods = null;
			}
		}

		/// <summary>
		/// A cached file is reused if it was written within the last 30 days; otherwise it is
		/// deleted and the previous month's file is downloaded. For example, a run in January
		/// fetches month 12 of the year before.
		/// </summary>
		private async Task SetupGeoIP() {
			if (File.Exists(GeoIPDataFile)) {
				// If old GeoIP data, delete it
				var lastUpdate = File.GetLastWriteTime(GeoIPDataFile);
				if (lastUpdate < DateTime.UtcNow.AddDays(-30)) {
					File.Delete(GeoIPDataFile);
				}
			}

			// Download DB if we don't have it yet
			if (!File.Exists(GeoIPDataFile)) {
				log.Info("GeoIP database not found, downloading...");
				var lastMonth = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1).AddMonths(-1);

				RunningTask downloadTask = tasks.CreateTask(
					"Downloading GeoIP database",
					"Analyics will be available shortly",
					background: true
				);

				if (!await Utilities.DownloadFileWithProgressAsync(
						$"https://download.db-ip.com/free/dbip-country-lite-{lastMonth.Year}-{lastMonth.Month:00}.mmdb.gz",
						GeoIPDataFile, runningTask: null, useDLMUserAgent: true
					)
				) {
					// If the download fails, the reader is never created, so country lookups stay
					// XX.
					return;
				}
				downloadTask.End(TaskState.Completed, "");
			}

			// The file is gzip-compressed, so the Reader is given a decompressing stream.
			using var fileReader = File.OpenRead(GeoIPDataFile);
			using var reader = new GZipStream(fileReader, CompressionMode.Decompress);
			this.geoip_reader = new Reader(reader);
		}

		private string GetCountryFromIP(IPAddress? address) {
			if (address is null) return "XX";

			try {
				// Check private IPv4 ranges
				if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) {
					if (address.GetAddressBytes()[0] == 10 || // 10.0.0.0/8
						(address.GetAddressBytes()[0] == 192 && address.GetAddressBytes()[1] == 168)) // 192.168.0.0/16
					{
						return "XN"; // Custom code for internal network
					}
				}

				// Check loopback
				if (IPAddress.IsLoopback(address)) {
					return "XL"; // Custom code for loopback
				}
				if (geoip_reader is null) {
					return "XX"; // Unknown country
				}
				var response = geoip_reader.Find<Dictionary<string, Dictionary<string, object>>>(address, null);
				return response!["country"]["iso_code"].ToString();

			} catch {
				return "XX"; // Unknown country
			}
		}

		/// <summary>
		/// The cutoff is now minus DataRetentionPeriod days (730 by default), compared against each
		/// table's own time column.
		/// </summary>
		private void PurgeOldRecords() {
			var oldest = DateTime.UtcNow.AddDays(-this._settings.Privacy.DataRetentionPeriod);
			this.datastore.DeleteRange<UserSession>(d => d.Started < oldest);
			this.datastore.DeleteRange<UserAction>(d => d.Timestamp < oldest);
			this.datastore.DeleteRange<MetricsHistory>(d => d.Timestamp < oldest);
		}

		/// <summary>
		/// Subscribed only when the licence feature is present, so _settings is loaded by the time
		/// this runs. With UserSpecificData off, the identity fields are null and FirstSession is
		/// always false, because the &amp;&amp; short-circuits before the table is queried.
		/// </summary>
		private void UserList_UserLeaves(object? sender, UserEventArgs e) {
			if (!this._settings.Privacy.EnableAnalytics) {
				return;
			}
			var isFirstSession = this._settings.Privacy.UserSpecificData && !this.datastore.Table<UserSession>().Any(s => s.UserId == e.User.Id);
			var country = GetCountryFromIP(e.User.RemoteEndpoint?.Address);

			var session = new UserSession {
				Started = e.User.JoinTime,
				Ended = DateTime.UtcNow,
				Length = e.User.TimeLoggedIn,
				UserId = this._settings.Privacy.UserSpecificData ? e.User.Id : null,
				Username = this._settings.Privacy.UserSpecificData ? e.User.Name : null,
				FirstSession = isFirstSession,
				Country = country
			};

			this.datastore.Add(session);
		}

		/// <summary>
		/// Matches the META tag that both demo generators set, so real sessions stay in place.
		/// </summary>
		public void DeleteDemoData() {
			this.datastore.DeleteRange<UserSession>(d => d.META == "DEMO DATA");
		}

		/// <summary>
		/// A simpler demo fill than DemoDataGenerator. It clears all sessions, then creates 2000,
		/// each at a random minute of a day 1 to 89 days back. Each lasts 1 to 239 minutes and is
		/// placed in US when Next(0,100) is below 80, otherwise GB.
		/// </summary>
		public void PopulateDemoData() {
			var demoUsernames = new[] {
			// Gamertag-style usernames
			"ShadowStrike", "CyberHunter", "BlazeStorm", "NebulaKnight", "VortexRider",
			"PhantomBlade", "ThunderWolf", "RavenFury", "MysticFlame", "QuantumGhost",
			"IronClaw", "SolarFlare", "FrostByte", "EclipseWing", "DragonHeart",
			"CosmicViper", "TitanSlayer", "InfernoRogue", "StarlightReaper", "CrimsonSpecter",
			"LunarShadow", "StormBreaker", "VenomSting", "BlitzRaven", "GalaxyGunner",
			"NightHawk", "ArcaneWarlord", "TempestWrath", "GrimReaper", "AlphaWolf"
		};

			var sessions = new List<UserSession>();
			var random = new Random();

			var dayRange = 90;
			// Generate data for last 90 days
			var startDate = DateTime.Today.AddDays(-dayRange);
			// Clear existing sessions
			this.datastore.DeleteRange<UserSession>(r => true);
			// Generate realistic session data
			for (int i = 0; i < 2000; i++) {
				var username = demoUsernames[random.Next(0, demoUsernames.Length)];
				// Random date within range
				var sessionDate = startDate.AddDays(random.Next(1, dayRange)).AddMinutes(random.Next(0, 60 * 24));

				// Session length between 1 minute and 4 hours
				var sessionLength = TimeSpan.FromMinutes(random.Next(1, 240));
				var sessionEnd = sessionDate.Add(sessionLength);

				// Create session
				var session = new UserSession {
					Started = sessionDate,
					Ended = sessionEnd,
					Length = sessionLength,
					UserId = username,
					Username = username,
					FirstSession = !sessions.Any(s => s.Username == username),
					Country = random.Next(0, 100) < 80 ? "US" : "GB",
					META = "DEMO DATA"
				};

				sessions.Add(session);
			}

			// Save all sessions
			this.datastore.AddRange(sessions);
		}
		/// <summary>
		/// Works on the current UTC time truncated to the minute. At minute 0 it purges, skipping
		/// this when settings were never loaded. At minutes 0, 15, 30 and 45 it stores a
		/// MetricsHistory row, but only if none exists yet or if CPU, RAM or state differs from the
		/// latest row.
		/// </summary>
		public void Tick(object? sender, EventArgs e) {
			var now = DateTime.UtcNow;
			var currentTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, DateTimeKind.Utc);

			if (currentTime.Minute == 0 && this._settings is not null) { // Every hour
				PurgeOldRecords();
			}
			// Record metrics every 15 minutes
			if (currentTime.Minute % 15 != 0)
				return;

			var lastUsageRecord = datastore.Table<MetricsHistory>()
				.OrderByDescending(d => d.Timestamp)
				.FirstOrDefault();

			if (lastUsageRecord is null ||
				lastUsageRecord.CPUUsagePercent != application.GetCPUUsage() ||
				lastUsageRecord.MemoryUsageMB != application.GetRAMUsage() ||
				lastUsageRecord.State != application.State
			) {
				var usageRecord = new MetricsHistory {
					Timestamp = currentTime,
					CPUUsagePercent = application.GetCPUUsage(),
					MemoryUsageMB = application.GetRAMUsage(),
					State = application.State
				};

				datastore.Add(usageRecord);
			}
		}

		public override bool HasFrontendContent { get => true; }

		/// <summary>
		/// Exposes the single settings object, which is null when the licence feature is absent.
		/// </summary>
		public override IEnumerable<SettingStore>? SettingStores => Utilities.EnumerableFrom(new[] { this._settings });
	}
}
