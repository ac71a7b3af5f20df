/*
 * Listens for log-out and quit topics while enabled. Log-out resets uptime tracking, logs off,
 * then takes the same quit path, which resets tracking again and exits the Unity application.
 */
using Zensatra.Auth;
using Zensatra.Managers;
using UnityEngine;

namespace Zensatra.JalnoRel.Components
{
	public class Application : MonoBehaviour
	{
		private const string LogOutTopic = "Log out";
		private const string QuitTopic = "Quit";

		private void OnEnable()
		{
			Messaging.AddListener(LogOutTopic, LogOut);
			Messaging.AddListener(QuitTopic, Quit);
		}

		private void OnDisable()
		{
			Messaging.RemoveListener(LogOutTopic, LogOut);
			Messaging.RemoveListener(QuitTopic, Quit);
		}

		private static void LogOut(string message)
		{
			Analytics.ResetUptimeTracking();
			AuthenticationTools.Logoff();
			Quit();
		}

		/// <summary>
		/// The optional argument lets one method act both as a message listener and as LogOut's
		/// direct call.
		/// </summary>
		private static void Quit(string value = null)
		{
			Analytics.ResetUptimeTracking();
			UnityEngine.Application.Quit();
		}
	}
}
