// Tests of AnalyticsPlugin through PluginMain as the host joins it, with the host services of stubs/ModuleShared.
// The licence stays refused: the licensed jobs are tested from behind the check (private `_settings` and members by reflection).
// geoip-data.mmdb.gz is a tiny DB-IP-shaped database (country.iso_code: 198.51.100.0/24 GB, 203.0.113.0/24 US, 2001:db8::/32 DE),
// written by Debian's libmaxmind-db-writer-perl: MaxMind::DB::Writer::Tree->new(ip_version => 6, record_size => 24,
// remove_reserved_networks => 0, database_type => 'DBIP-Country-Lite', languages => ['en'], description => { en => 'test' },
// map_key_type_callback => sub { $_[0] eq 'country' ? 'map' : 'utf8_string' }), insert_network for each range, write_tree, gzip -n.
// Run under faketime at an hour's start (see README): Tick records metrics at the quarter hour only.
using System.Net;
using System.Reflection;
using AnalyticsPlugin;
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnalyticsPlugin.Tests {
	/// <summary>
	/// xUnit builds a new instance for each test, so each test gets its own temporary database file
	/// and game server.
	/// </summary>
	public class PluginTests {
		private readonly SQLiteDataStore store = new SQLiteDataStore(Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.db"));
		private readonly GameServer server = new GameServer();

		private PluginMain Start(out WebMethodsBase? api) {
			// When none.json is absent the serializer returns default Settings, and LicenceInfo
			// always refuses, so this is the unlicensed start.
			var plugin = new PluginMain(new ConsoleLogger(), new JsonConfigSerializer("none.json"), this.server, this.store, new RunningTasksManager(), new LicenceInfo());
			plugin.Init(out api);
			return plugin;
		}

		// Behind the licence check: what the licensed constructor and Init do, with the test's settings, once the GeoIP reader is loaded.
		private async Task<PluginMain> StartBehindTheCheck(Settings settings) {
			var plugin = this.Start(out _);
			// The UserLeaves test asserts 0 sessions after its first call, which needs the demo
			// rows from Start to be gone by then.
			plugin.DeleteDemoData();
			// The Settings object is set by reference, so Privacy flags changed later are what the
			// plugin sees.
			typeof(PluginMain).GetField("_settings", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(plugin, settings);
			var reader = typeof(PluginMain).GetField("geoip_reader", BindingFlags.NonPublic | BindingFlags.Instance)!;
			// Polls up to 200 times at 50 ms, about 10 s, until geoip_reader is set; the assertion
			// fails the test otherwise.
			for (var i = 0; i < 200 && reader.GetValue(plugin) is null; i++) {
				await Task.Delay(50);
			}
			Assert.NotNull(reader.GetValue(plugin));
			return plugin;
		}

		/// <summary>
		/// The args array becomes the parameter list, so a lone null argument must be wrapped in an
		/// object array.
		/// </summary>
		private static object? Call(PluginMain plugin, string name, params object?[] args) {
			return typeof(PluginMain).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(plugin, args);
		}

		private static UserEventArgs AnnLeaves() {
			// The address lies in the test database's GB range; every recorded session is checked
			// against these values.
			return new UserEventArgs(new SimpleUser { Id = "7", Name = "Ann", JoinTime = new DateTime(2026, 1, 2, 3, 4, 5), TimeLoggedIn = TimeSpan.FromMinutes(42), RemoteEndpoint = new IPEndPoint(IPAddress.Parse("198.51.100.7"), 27015) });
		}

		private void AddSession(string? name, string country, DateTime started, int seconds, bool first = false) {
			// UserId copies the name, so users are counted by name; a null name gives a session
			// with neither.
			this.store.Add(new UserSession { Username = name!, UserId = name!, Country = country, Started = started, Length = TimeSpan.FromSeconds(seconds), FirstSession = first });
		}

		[Fact]
		public void StartHandsBackTheApiAndFillsDemoData() {
			this.Start(out var api);

			Assert.IsType<WebMethods>(api);
			var sessions = this.store.Table<UserSession>().ToList();
			Assert.Equal(2000, sessions.Count);
			Assert.All(sessions, s => Assert.Equal("DEMO DATA", s.META));
			Assert.All(sessions, s => Assert.InRange(s.Started, DateTime.Today.AddDays(-90), DateTime.Today.AddDays(1)));
		}

		private static string Json(JToken? token) {
			return token!.ToString(Formatting.None);
		}

		private JObject Summary(Settings? settings, Dictionary<string, string>? filters = null, int days = 7) {
			// A fixed start and a refusing licence, so IsDemoData is true, and the default 7 days
			// stop just before seven days later.
			return JObject.FromObject(new WebMethods(this.store, settings, new LicenceInfo()).GetAnalyticsSummary(days, new DateTime(2020, 1, 1), filters));
		}

		/// <summary>
		/// Cy's session sits exactly on the excluded end and one metrics row lies before the start,
		/// so a 7-day summary sees 4 sessions and 2 metrics rows.
		/// </summary>
		private void StoreSessionsAndMetrics() {
			var start = new DateTime(2020, 1, 1);
			this.AddSession("Ann", "GB", start.AddHours(10), 30, true);
			this.AddSession("Ann", "GB", start.AddDays(1).AddHours(11), 7200);
			this.AddSession("Bob", "US", start.AddDays(2).AddHours(10), 90, true);
			this.AddSession(null, "XX", start.AddDays(2).AddHours(20), 600);
			this.AddSession("Cy", "FR", start.AddDays(7), 60, true);
			// Metrics rows go in out of time order so the summary's ordering by Timestamp shows in
			// the result.
			this.store.Add(new MetricsHistory { Timestamp = start.AddDays(3), State = ApplicationState.Stopped });
			this.store.Add(new MetricsHistory { Timestamp = start.AddDays(1), State = ApplicationState.Running });
			this.store.Add(new MetricsHistory { Timestamp = start.AddDays(-1) });
		}

		[Fact]
		public void SummaryCountsThePeriodsSessions() {
			this.StoreSessionsAndMetrics();
			var summary = this.Summary(new Settings { Privacy = { UserBounceSessionTime = 100 } });

			// UniqueUsers is 2 because the unnamed session has no UserId; NewUsers counts Ann's
			// and Bob's first sessions.
			Assert.Equal((true, 4, 2, 2, "00:33:00", 0.5), ((bool)summary["IsDemoData"]!, (int)summary["Sessions"]!, (int)summary["UniqueUsers"]!,
				(int)summary["NewUsers"]!, (string)summary["AverageSessionLength"]!, (double)summary["BounceRate"]!));
			// US and XX tie at 1 and keep the order in which they first appear, as the descending
			// sort leaves ties in place.
			Assert.Equal("""{"GB":2,"US":1,"XX":1}""", Json(summary["Countries"]));
			Assert.Equal("""{"2020-01-01":1,"2020-01-02":1,"2020-01-03":2}""", Json(summary["SessionsPerDay"]));
			Assert.Equal("""{"10":2,"11":1,"20":1}""", Json(summary["SessionsPerHour"]));
			// The unnamed session is left out; Ann's 30 s plus 7200 s make 02:00:30 and put her
			// first.
			Assert.Equal("""[{"Username":"Ann","Sessions":2,"TimePlayed":"02:00:30"},{"Username":"Bob","Sessions":1,"TimePlayed":"00:01:30"}]""", Json(summary["TopUsers"]));
			Assert.Equal(new[] { (int)ApplicationState.Running, (int)ApplicationState.Stopped }, summary["Metrics"]!.Select(m => (int)m["State"]!));
			Assert.Equal(0.25, (double)this.Summary(null)["BounceRate"]!);
		}

		[Fact]
		public void SummaryKeepsTheFilteredSessions() {
			this.StoreSessionsAndMetrics();

			Assert.Equal(2, (int)this.Summary(null, new Dictionary<string, string> { ["Country"] = "GB" })["Sessions"]!);
			// Filters must all match, and no US session is Ann's.
			Assert.Equal(0, (int)this.Summary(null, new Dictionary<string, string> { ["Country"] = "US", ["Username"] = "Ann" })["Sessions"]!);
		}

		[Fact]
		public void SummaryReportsAWrongPeriodOrFilter() {
			// A zero period is refused before any data is read, and an unknown filter key is named
			// in the error.
			Assert.Contains("PeriodDays", (string)this.Summary(null, days: 0)["Error"]!);
			Assert.Contains("Colour", (string)this.Summary(null, new Dictionary<string, string> { ["Colour"] = "red" })["Error"]!);
		}

		[Fact]
		public void TickRecordsMetricsWhenTheyChange() {
			var plugin = this.Start(out _);
			this.server.State = ApplicationState.Running;
			this.server.CPUUsage = 40;
			this.server.RAMUsage = 2048;

			// Checks the clock first, so a run outside the hour's start fails here rather than as
			// a wrong row count.
			Assert.Equal(0, DateTime.UtcNow.Minute);
			plugin.Tick(null, EventArgs.Empty);
			// A second Tick with unchanged state, CPU and memory adds no row.
			plugin.Tick(null, EventArgs.Empty);
			var row = Assert.Single(this.store.Table<MetricsHistory>().ToList());
			Assert.Equal((40, 2048, ApplicationState.Running), (row.CPUUsagePercent, row.MemoryUsageMB, row.State));
			this.server.State = ApplicationState.Stopping;
			plugin.Tick(null, EventArgs.Empty);
			Assert.Equal(2, this.store.Table<MetricsHistory>().Count());
		}

		[Fact]
		public async Task UserLeavesRecordsSessionsWhileAnalyticsIsOn() {
			var settings = new Settings();
			var plugin = await this.StartBehindTheCheck(settings);

			// Analytics is off, so this call stores nothing.
			Call(plugin, "UserList_UserLeaves", null, AnnLeaves());
			Assert.Equal(0, this.store.Table<UserSession>().Count());
			settings.Privacy.EnableAnalytics = true;
			// Analytics is on without user-specific data, so the session is stored without a name
			// or id.
			Call(plugin, "UserList_UserLeaves", null, AnnLeaves());
			settings.Privacy.UserSpecificData = true;
			Call(plugin, "UserList_UserLeaves", null, AnnLeaves());
			// FirstSession is true only for the first call that keeps Ann's id; this repeat and
			// the anonymous calls before and after give false.
			Call(plugin, "UserList_UserLeaves", null, AnnLeaves());
			settings.Privacy.UserSpecificData = false;
			Call(plugin, "UserList_UserLeaves", null, AnnLeaves());

			var sessions = this.store.Table<UserSession>().OrderBy(s => s.Ended).ToList();
			Assert.Equal(new[] { false, true, false, false }, sessions.Select(s => s.FirstSession));
			Assert.All(sessions, s => Assert.Equal((new DateTime(2026, 1, 2, 3, 4, 5), TimeSpan.FromMinutes(42), "GB"), (s.Started, s.Length, s.Country)));
			Assert.Equal(new[] { null, "Ann", "Ann", null }, sessions.Select(s => s.Username));
			Assert.Equal(new[] { null, "7", "7", null }, sessions.Select(s => s.UserId));
		}

		[Fact]
		public async Task CountryComesFromTheAddress() {
			var plugin = await this.StartBehindTheCheck(new Settings());

			foreach (var (address, country) in new[] { ("198.51.100.7", "GB"), ("2001:db8::1", "DE"), ("10.1.2.3", "XN"), ("192.168.1.1", "XN"), ("127.0.0.1", "XL"), ("192.0.2.1", "XX") }) {
				// Private ranges give XN, loopback gives XL, and an address missing from the
				// database gives XX.
				Assert.Equal(country, Call(plugin, "GetCountryFromIP", IPAddress.Parse(address)));
			}
			Assert.Equal("XX", Call(plugin, "GetCountryFromIP", new object?[] { null }));
		}

		[Fact]
		public async Task PurgeDeletesRecordsOlderThanTheRetentionPeriod() {
			// Rows 11 days old are past the 10-day retention and rows 9 days old are inside it,
			// for sessions, actions and metrics alike.
			var plugin = await this.StartBehindTheCheck(new Settings { Privacy = { DataRetentionPeriod = 10 } });
			foreach (var days in new[] { 11, 9 }) {
				this.AddSession("Ann", "GB", DateTime.UtcNow.AddDays(-days), 60);
				this.store.Add(new UserAction { Timestamp = DateTime.UtcNow.AddDays(-days) });
				this.store.Add(new MetricsHistory { Timestamp = DateTime.UtcNow.AddDays(-days) });
			}

			Call(plugin, "PurgeOldRecords");

			var newest = DateTime.UtcNow.AddDays(-10);
			Assert.True(Assert.Single(this.store.Table<UserSession>().ToList()).Started > newest);
			Assert.True(Assert.Single(this.store.Table<UserAction>().ToList()).Timestamp > newest);
			Assert.True(Assert.Single(this.store.Table<MetricsHistory>().ToList()).Timestamp > newest);
		}

		[Fact]
		public void DeleteDemoDataKeepsRecordedSessions() {
			var plugin = this.Start(out _);
			// This session has no demo mark in META, and DeleteDemoData keeps it.
			this.AddSession("Ann", "GB", DateTime.UtcNow, 60);

			plugin.DeleteDemoData();

			Assert.Equal("Ann", Assert.Single(this.store.Table<UserSession>().ToList()).Username);
		}
	}
}
