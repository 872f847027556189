// The start: a console program doing AMP's part (AMP is the maker's host program and is not rebuilt). It builds the plug-in
// with the host services of stubs/ModuleShared, as AMP would, then reads commands from standard input, one a line.
using System.Globalization;
using AnalyticsPlugin;
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

var server = new GameServer();
var plugin = new PluginMain(new ConsoleLogger(), new JsonConfigSerializer("analytics-settings.json"), server, new SQLiteDataStore("analytics.db"), new RunningTasksManager(), new LicenceInfo());
plugin.Init(out var api);

string? line;
while ((line = Console.ReadLine()) != null) {
	var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
	var command = words.FirstOrDefault();
	if (command == "summary" && api is WebMethods methods) {
		var days = 30;
		DateTime? start = null;
		var filters = new Dictionary<string, string>();
		foreach (var word in words.Skip(1)) {
			if (word.Split('=') is [var key, var value]) {
				filters[key] = value;
			} else if (DateTime.TryParseExact(word, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date)) {
				start = date;
			} else if (!int.TryParse(word, out days)) {
				command = null;
			}
		}
		if (command != null) {
			var summary = JObject.FromObject(methods.GetAnalyticsSummary(days, start, filters));
			Console.WriteLine(summary["Error"]?.ToString() ?? summary.ToString(Formatting.Indented));
			continue;
		}
	} else if (command == "server" && words.Length == 4 && Enum.TryParse<ApplicationState>(words[1], true, out var state)
		&& int.TryParse(words[2], out var cpu) && int.TryParse(words[3], out var memory)) {
		server.State = state;
		server.CPUUsage = cpu;
		server.RAMUsage = memory;
		continue;
	} else if (command == "tick" && words.Length == 1) {
		plugin.Tick(null, EventArgs.Empty);
		continue;
	}
	Console.WriteLine("usage: summary [days] [start yyyy-mm-dd] [Key=Value ...] | server <state> <cpu%> <memoryMB> | tick");
}
