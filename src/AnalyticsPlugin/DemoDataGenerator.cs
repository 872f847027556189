/*
 * Fills the data store with invented user sessions so analytics can be shown without real data.
 * PopulateDemoData deletes every stored UserSession and then builds 2000 new ones. For each
 * session it picks a name, a country that stays fixed for that name, a weekday or weekend, and a
 * day in the last 90 days. GenerateSessionTimes turns these into a UTC start and a length, using
 * hour ranges that differ by region. Every session is tagged with META "DEMO DATA" and all are
 * saved in one AddRange call. The static Random and the name-to-country map are shared by every
 * instance for the life of the process.
 */
using ModuleShared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AnalyticsPlugin {
	internal class DemoDataGenerator {
		private static readonly string[] Usernames = new[] {
			// Nerdy/Game Inspired Usernames
			"NeoTron", "LaraCraft", "SkyWalker", "RipleyS8", "NeoMatrix",
			"DukeNukem", "SamusAran", "MasterChief", "SolidSnake", "Agent47",
			"ShepardN7", "KratosGod", "AltairAssassin", "EzioAuditore",
			"CommanderKeen", "MarcusFenix", "GordonFreeman", "MaxPayne", "NathanDrake",
			"GeraltRivia", "AloyHuntress", "LinkHero", "DanteSparda", "LaraTomb",
			"SonicSpeed", "MarioJumpman", "SamFisher", "LeonKennedy", "CloudStrife",
			"SephirothSword", "TifaLockhart"
		};

		/// <summary>
		/// The last six entries (indexes 4 to 9, IT onward) are reached only through the 5%
		/// fallback in GetRandomCountry.
		/// </summary>
		private static readonly string[] Countries = new[] { "US", "GB", "FR", "DE", "IT", "ES", "NL", "SE", "NO", "DK" };

		// Keep track of user-country mappings to ensure consistency
		private static readonly Dictionary<string, string> UserCountryMapping = new Dictionary<string, string>();
		private static readonly Random Random = new Random();

		/// <summary>
		/// Weighted pick from Next(100): 0-39 gives US, 40-69 GB, 70-84 FR and 85-94 DE. For 95-99
		/// it picks evenly among indexes 4 to 9, because the upper bound of Next is exclusive.
		/// </summary>
		private static string GetRandomCountry() {
			var rand = Random.Next(100);
			if (rand < 40) return "US";
			if (rand < 70) return "GB";
			if (rand < 85) return "FR";
			if (rand < 95) return "DE";
			return Countries[Random.Next(4, Countries.Length)];
		}

		/// <summary>
		/// A country is assigned the first time a name is seen and reused afterwards. A name
		/// therefore keeps one country across all its sessions, and across later populate calls in
		/// the same process.
		/// </summary>
		private static string GetCountryForUser(string username) {
			if (!UserCountryMapping.ContainsKey(username)) {
				UserCountryMapping[username] = GetRandomCountry();
			}
			return UserCountryMapping[username];
		}

		/// <summary>
		/// startDate is a midnight value, so for US the -5 hour shift lands on 19:00 of the
		/// previous day. GenerateSessionTimes keeps only the .Date of the result.
		/// </summary>
		private static DateTime GetLocalTime(DateTime startDate, string country) {
			// Adjust time based on country's timezone
			return country switch {
				"US" => startDate.AddHours(-5), // EST as base
				"GB" => startDate,
				"FR" or "DE" => startDate.AddHours(1),
				_ => startDate
			};
		}

		/// <summary>
		/// ended is computed once, in the constructor. Setting started or length later does not
		/// update it.
		/// </summary>
		private struct SessionTime {
			public DateTime started { get; set; }
			public TimeSpan length { get; set; }
			public DateTime ended { get; set; }
			public SessionTime(DateTime started, TimeSpan length) {
				this.started = started;
				this.length = length;
				this.ended = started.Add(length);
			}
		}
		private static TimeSpan GetTimeZoneOffset(string country) {
			return country switch {
				"US" => TimeSpan.FromHours(-5), // EST
				"GB" => TimeSpan.Zero, // GMT
				"FR" or "DE" => TimeSpan.FromHours(1), // CET
				_ => TimeSpan.Zero
			};
		}

		/// <summary>
		/// Picks a local start hour and a maximum span from the region's ranges, builds the local
		/// start on the shifted date, then subtracts the zone offset to get UTC. Example: a US
		/// weekday with peakStart 20 and 15 random minutes gives local 20:15, and subtracting -5
		/// hours yields 01:15 UTC the next day.
		/// </summary>
		private static SessionTime GenerateSessionTimes(string country, DateTime startDate, bool isWeekend) {
			// Define peak gaming hours by region
			int peakStart, peakEnd;
			var offset = GetTimeZoneOffset(country);
			var baseLocalTime = GetLocalTime(startDate, country);
			// Adjust gaming hours by region
			switch (country) {
				case "US":
					// US peak: 6-11 PM
					if (isWeekend) {
						peakStart = Random.Next(9, 22); // 9 AM - 10 PM on weekends
						peakEnd = peakStart + Random.Next(2, 8); // 2-8 hour sessions
					} else {
						peakStart = Random.Next(18, 23); // 6 PM - 11 PM on weeks
						peakEnd = peakStart + Random.Next(1, 4); // 1-4 hour sessions
					}
					break;
				case "GB":
					// UK peak: 6-11 PM
					if (isWeekend) {
						peakStart = Random.Next(9, 22); // 9 AM - 10 PM on weekends
						peakEnd = peakStart + Random.Next(2, 8); // 2-8 hour sessions
						} else {
						peakStart = Random.Next(18, 23);
						peakEnd = peakStart + Random.Next(1, 4);
					}
					break;
				case "FR" or "DE":
					// EU peak: 5-10 PM
					if (isWeekend) {
						peakStart = Random.Next(10, 23); // 10 AM - 10 PM on weekends
						peakEnd = peakStart + Random.Next(2, 7); // 2-7 hour sessions
					} else {
						peakStart = Random.Next(17, 22);
						peakEnd = peakStart + Random.Next(1, 3);
					}
					break;
				default:
					if (isWeekend) {
						peakStart = Random.Next(8, 21);
						peakEnd = peakStart + Random.Next(2, 6);
					} else {
						peakStart = Random.Next(19, 24);
						peakEnd = peakStart + Random.Next(1, 4);
					}
					break;
			}
			// Convert back to UTC
			var started = baseLocalTime.Date;
			started = started.AddHours(peakStart);
			started = started.AddMinutes(Random.Next(0, 60));
			var utcStart = started.Subtract(offset);
			// The length runs from 30 minutes to one minute short of the span. The span is always
			// at least one hour, so when peakEnd - peakStart is 1 this becomes Next(30, 60),
			// giving 30 to 59 minutes.
			var length = TimeSpan.FromMinutes(Random.Next(30, (peakEnd - peakStart) * 60));
			return new SessionTime(utcStart, length);
		}
		public void PopulateDemoData(IDataStoreProvider datastore) {
			var sessions = new List<UserSession>();
			var dayRange = 90;
			// Generate data for last 90 days
			var startDate = DateTime.Today.AddDays(-dayRange);
			// Clear existing sessions
			datastore.DeleteRange<UserSession>(r => true);
			// Generate realistic session data
			for (int i = 0; i < 2000; i++) {
				var username = Usernames[Random.Next(0, Usernames.Length)];
				var country = GetCountryForUser(username);
				// 70% weekday, 30% weekend
				var isWeekend = Random.Next(7) < 2;
				// Random date within range
				var sessionDate = startDate.AddDays(Random.Next(1, dayRange));
				var sessionTime = GenerateSessionTimes(country, sessionDate, isWeekend);
				// Create session
				var session = new UserSession {
					Started = sessionTime.started,
					Ended = sessionTime.ended,
					Length = sessionTime.length,
					UserId = username,
					Username = username,
					FirstSession = !sessions.Any(s => s.Username == username),
					Country = country,

					META = "DEMO DATA"
				};
				// FirstSession was checked against the list before this add. Only a name's first
				// generated entry is marked, which is not necessarily its earliest by date.
				sessions.Add(session);
			}
			// Save all sessions
			datastore.AddRange(sessions);
		}
	}
}
