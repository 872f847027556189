/*
 * SQLite row for one user's visit, with start, end, length and country. META holds "DEMO DATA" on
 * generated rows so that DeleteDemoData can remove them.
 */
using ModuleShared;
using SQLite;
using System;

namespace AnalyticsPlugin {
	public class UserSession {
		[PrimaryKey]
		public Guid Id { get; set; } = Guid.NewGuid();
		public DateTime Started { get; set; }
		public DateTime Ended { get; set; }
		public TimeSpan Length { get; set; }
		public string Username { get; set; }
		public string UserId { get; set; }
		public bool FirstSession { get; set; }
		public string Country { get; set; } = string.Empty;

		public string META { get; set; } = string.Empty;
	}
}
