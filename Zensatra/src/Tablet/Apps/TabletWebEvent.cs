/*
 * Serializable event holding an eventType, with constants for loading start and completion.
 */
using System;

namespace Zensatra.Tablet.Apps
{
	[Serializable]
	public class TabletWebEvent
	{
		public static readonly string LOADING_STARTED = "loadingStarted";
		public static readonly string LOADING_COMPLETED = "loadingCompleted";

		public string eventType;
	}
}
