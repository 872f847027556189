/*
 * Persisted settings for the analytics plugin, grouped in one privacy section whose fields appear
 * as web settings that require the advanced module licence feature. The defaults leave collection
 * off. EnableAnalytics gates the recording of leave events, UserSpecificData decides whether names
 * and ids are stored, and DataRetentionPeriod sets the purge cutoff in days.
 */
using ModuleShared;
using System;
using System.Configuration;
using System.ComponentModel;

namespace AnalyticsPlugin {
	public class Settings : SettingStore {
		public PrivacySettings Privacy = new PrivacySettings();

		[Serializable]
		[SettingsGroupName("Server Analytics:analytics"), Description("Security and Privacy")]
		public class PrivacySettings : SettingSectionStore {
			[
				WebSetting("Enable Analytics", "Collect data about users who join the server (where available)", category: 10), RequiresFeatures(LicenceFeatures.AdvancedModuleFunctionality)
			]
			public bool EnableAnalytics = false;
			[
				WebSetting("Store user-specific data", "If enabled, you will be able to see which users spend the most time on the server and other data related to specific users. However this requires that you disclose the use of analytics to all players who join the server.", category: 10), RequiresFeatures(LicenceFeatures.AdvancedModuleFunctionality)
			]
			public bool UserSpecificData = false;
			[
				WebSetting("Bounce Period", "Sessions shorter than this many seconds will be considered 'bounced' sessions.", false, "", "", "", false, "", "seconds", "", null, 10), RequiresFeatures(LicenceFeatures.AdvancedModuleFunctionality)
			]
			public int UserBounceSessionTime = 60;
			/// <summary>
			/// Read by PurgeOldRecords; the default of 730 days keeps about two years of rows.
			/// </summary>
			[
				WebSetting("Analytics data storage period", "How many days to retain Analytics data for.", false, "", "", "", false, "", "days", "", null, 10), RequiresFeatures(LicenceFeatures.AdvancedModuleFunctionality)
			]
			public int DataRetentionPeriod = 730;
		}
	}
}
