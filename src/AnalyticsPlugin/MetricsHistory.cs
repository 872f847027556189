/*
 * SQLite row holding one sample of CPU, memory and application state, written by Tick when those
 * values change.
 */
using ModuleShared;
using SQLite;
using System;

namespace AnalyticsPlugin {
	public class MetricsHistory {
		[PrimaryKey]
		public Guid Id { get; set; } = Guid.NewGuid();
		public DateTime Timestamp { get; set; }
		public int CPUUsagePercent { get; set; }
		public int MemoryUsageMB { get; set; }
		public ApplicationState State { get; set; }
	}
}
