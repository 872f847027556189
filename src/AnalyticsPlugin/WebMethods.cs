/*
 * Summarises player sessions and server metrics over a window of days for a web call.
 * GetAnalyticsSummary loads the window's UserSession rows, narrows them in memory by property
 * filters, derives counts, rates and groupings from that list, and adds the window's
 * MetricsHistory rows in time order.
 */
using ModuleShared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AnalyticsPlugin {
	public class WebMethods : WebMethodsBase {
		private readonly IDataStoreProvider datastore;
		private readonly Settings settings;
		private readonly IAMPInstanceInfo info;

		public WebMethods(IDataStoreProvider datastore, Settings? settings, IAMPInstanceInfo info) {
			this.datastore = datastore;
			this.settings = settings ?? new Settings();
			this.info = info;
		}

		/// <summary>
		/// The window runs from start, included, to start plus PeriodDays, excluded, and ends now
		/// by default; bad input returns an object with an Error string rather than throwing.
		/// </summary>
		public object GetAnalyticsSummary(int PeriodDays = 30, DateTime? StartDate = null, Dictionary<string, string>? Filters = null) {
			if (PeriodDays < 1) {
				return new { Error = "PeriodDays must be at least 1." };
			}
			var start = StartDate ?? DateTime.UtcNow.AddDays(-PeriodDays);
			var end = start.AddDays(PeriodDays);
			// ToList loads the rows that pass the date test, so the reflection filters below run
			// in memory.
			IEnumerable<UserSession> query = this.datastore.Table<UserSession>().Where(s => s.Started >= start && s.Started < end).ToList();

			foreach (var filter in Filters ?? new Dictionary<string, string>()) {
				var property = typeof(UserSession).GetProperty(filter.Key);
				if (property is null) {
					return new { Error = $"Unknown filter: {filter.Key}" };
				}
				// Filters combine as AND; each compares the ToString of the property value with
				// the given text, and the lambdas run only at the ToList below.
				query = query.Where(s => property.GetValue(s)?.ToString() == filter.Value);
			}
			var sessions = query.ToList();
			// Seconds. Example: lengths of 30, 7200, 90 and 600 with a threshold of 100 give a
			// bounce rate of 2 / 4 = 0.5 and an average of 7920 / 4 = 1980 s.
			var bounceTime = this.settings.Privacy.UserBounceSessionTime;

			return new {
				IsDemoData = !this.info.HasFeature(LicenceFeatures.AdvancedModuleFunctionality),
				PeriodStart = start,
				PeriodEnd = end,
				Sessions = sessions.Count,
				UniqueUsers = sessions.Where(s => s.UserId != null).Select(s => s.UserId).Distinct().Count(),
				NewUsers = sessions.Count(s => s.FirstSession),
				AverageSessionLength = sessions.Count == 0 ? TimeSpan.Zero : TimeSpan.FromTicks((long)sessions.Average(s => s.Length.Ticks)),
				BounceRate = sessions.Count == 0 ? 0 : (double)sessions.Count(s => s.Length.TotalSeconds < bounceTime) / sessions.Count,
				Countries = sessions.GroupBy(s => s.Country).OrderByDescending(g => g.Count()).ToDictionary(g => g.Key, g => g.Count()),
				SessionsPerDay = sessions.GroupBy(s => s.Started.ToString("yyyy-MM-dd")).OrderBy(g => g.Key).ToDictionary(g => g.Key, g => g.Count()),
				SessionsPerHour = sessions.GroupBy(s => s.Started.Hour).OrderBy(g => g.Key).ToDictionary(g => g.Key, g => g.Count()),
				TopUsers = sessions.Where(s => s.Username != null)
					.GroupBy(s => s.Username)
					.Select(g => new { Username = g.Key, Sessions = g.Count(), TimePlayed = TimeSpan.FromTicks(g.Sum(s => s.Length.Ticks)) })
					.OrderByDescending(u => u.TimePlayed)
					.Take(10)
					.ToList(),
				Metrics = this.datastore.Table<MetricsHistory>().Where(m => m.Timestamp >= start && m.Timestamp < end).OrderBy(m => m.Timestamp).ToList()
			};
		}
	}
}
