/*
 * Lets a settings menu choose screen resolution, refresh rate and fullscreen over messaging
 * topics, in two steps: choose, then apply. On enable it lists the display's resolutions once per
 * size, reads the current screen state and reports it. The change handlers only edit pending
 * values. ApplyDisplaySettings passes those values to Screen.SetResolution and copies them into
 * currRes and currRate. RevertDisplaySettings resets the pending values from currRes and the live
 * screen. Every step answers on the same current-settings topic.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;

namespace Zensatra.JalnoRel.Components
{
    public class DisplaySettings : MonoBehaviour
    {
        [Serializable]
        struct Settings
        {
            public string[] availableResolutions;
            public string currentResolution;
            public string[] availableRefreshRates;
            public string currentRefreshRate;
            public bool isFullscreen;
        }

        /// <summary>
        /// resolutions keeps every mode the display reports, including several refresh rates for
        /// one size. resolutionStrings holds only the distinct sizes, written as 1920 x 1080 with
        /// spaces around the x.
        /// </summary>
        List<Resolution> resolutions = new();
        List<string> resolutionStrings = new();
        List<string> refreshRateStrings = new();

        /// <summary>
        /// currRes is the last applied size and newRes the pending one; both use the spaced form,
        /// which RevertDisplaySettings splits on x.
        /// </summary>
        string currRes = "";
        string newRes = "";
        string currRate = "";
        /// <summary>
        /// Pending values for SetResolution. OnEnable overwrites them from the screen, so these
        /// literals apply only before the first enable.
        /// </summary>
        int w = 1920,
            h = 1080, 
            rate = 60;
        bool fullScreenOn;

        const string GetResolutionsTopic = "Get display resolutions";
        const string GetRefreshRateTopic = "Get display refresh rates";
        const string ChangeResolutionTopic = "Change display resolution";
        const string ChangeRefreshRateTopic = "Change display refresh rate";
        const string FullScreenTopic = "Change fullscreen mode";
        const string ApplySettingsTopic = "Apply display settings";
        const string RevertSettingsTopic = "Revert display settings";
        const string CurrentDisplaySettingsTopic = "Current display settings";

        private void OnEnable()
        {
            // Collect resolution information
            foreach (Resolution res in Screen.resolutions)
            {
                resolutions.Add(res);
                // Deduplicates by size text: two modes of 1920 x 1080 at 60 and 144 Hz add one
                // entry.
                if (!resolutionStrings.Contains(res.width.ToString() + " x " + res.height.ToString()))
                {
                    resolutionStrings.Add(res.width.ToString() + " x " + res.height.ToString());
                }
            }

            currRes = Screen.width.ToString() + " x " + Screen.height.ToString();
            newRes = currRes;

            currRate = Screen.currentResolution.refreshRate.ToString();
            fullScreenOn = Screen.fullScreen;
            w = Screen.width;
            h = Screen.height;
            rate = Screen.currentResolution.refreshRate;

            Messaging.AddListener(GetResolutionsTopic, GetResolutions);
            Messaging.AddListener(ChangeResolutionTopic, ChangeResolution);
            Messaging.AddListener(ChangeRefreshRateTopic, ChangeRefreshRate);
            Messaging.AddListener(FullScreenTopic, SetFullscreen);
            Messaging.AddListener(ApplySettingsTopic, ApplyDisplaySettings);
            Messaging.AddListener(RevertSettingsTopic, RevertDisplaySettings);

            // refreshRateStrings is still empty at this point, so this first report lists no rates
            // until a resolution request or change fills it.
            SendDisplaySettings();
        }

        private void OnDisable()
        {
            Messaging.RemoveListener(GetResolutionsTopic, GetResolutions);
            Messaging.RemoveListener(ChangeResolutionTopic, ChangeResolution);
            Messaging.RemoveListener(ChangeRefreshRateTopic, ChangeRefreshRate);
            Messaging.RemoveListener(FullScreenTopic, SetFullscreen);
            Messaging.RemoveListener(ApplySettingsTopic, ApplyDisplaySettings);
            Messaging.RemoveListener(RevertSettingsTopic, RevertDisplaySettings);
        }

        void GetResolutions(string message)
        {
            Messaging.Send(new Message<Settings>
            {
                topic = CurrentDisplaySettingsTopic,
                args = new()
                {
                    availableResolutions = resolutionStrings.ToArray(),
                    currentResolution = currRes,
                    availableRefreshRates = refreshRateStrings.ToArray(),
                    currentRefreshRate = currRate,
                    isFullscreen = Screen.fullScreen
                }
            });
            // The reply comes in two messages: the first carries the applied resolution, then
            // GetRefreshRates sends the pending one with its matching rates.
            GetRefreshRates(newRes);
        }

        void GetRefreshRates(string selectedRes)
        {
            refreshRateStrings.Clear();
            foreach (Resolution resolution in resolutions)
            {
                // Matches on a substring of the resolution's text, so selectedRes must be in the
                // same spaced width x height form for any rate to be found.
                if (resolution.ToString().Contains(selectedRes))
                {
                    refreshRateStrings.Add(resolution.refreshRate.ToString());
                }
            }
            // If the old rate is not offered at the new size, the first listed rate is taken. When
            // nothing matched, currRate becomes null and rate keeps its previous value.
            if (!refreshRateStrings.Contains(currRate))
            {
                currRate = refreshRateStrings.FirstOrDefault();
                if (currRate != null)
                {
                    rate = int.Parse(currRate);
                }
            }

            Messaging.Send(new Message<Settings>
            {
                topic = CurrentDisplaySettingsTopic,
                args = new()
                {
                    availableResolutions = resolutionStrings.ToArray(),
                    currentResolution = newRes,
                    availableRefreshRates = refreshRateStrings.ToArray(),
                    currentRefreshRate = currRate,
                    isFullscreen = Screen.fullScreen
                }
            });
        }

        void ChangeResolution(string message)
        {
            StringMessage stringMessage = JsonUtility.FromJson<StringMessage>(message);

            if (!string.IsNullOrEmpty(stringMessage.value))
            {
                // Expects a value containing x. For example, 1920 x 1080 splits into 1920 and 1080
                // with their spaces and is rejoined as 1920 x 1080. int.Parse accepts the
                // surrounding spaces, which gives w 1920 and h 1080.
                string[] values = stringMessage.value.Split('x');
                newRes = values[0] + "x" + values[1];
                GetRefreshRates(stringMessage.value);
                w = int.Parse(values[0]);
                h = int.Parse(values[1]);
            }
        }

        void ChangeRefreshRate(string message)
        {
            StringMessage stringMessage = JsonUtility.FromJson<StringMessage>(message);
            if (!string.IsNullOrEmpty(stringMessage.value))
            {
                // Strips an Hz suffix, so 60Hz and 60 both give rate 60.
                rate = int.Parse(stringMessage.value.Replace("Hz", ""));
                currRate = rate.ToString();
            }
            SendDisplaySettings();
        }

        void SetFullscreen(string message)
        {
            BooleanMessage boolMessage = JsonUtility.FromJson<BooleanMessage>(message);
            // Only stored; the screen does not change until ApplyDisplaySettings runs.
            fullScreenOn = boolMessage.value;
        }

        void ApplyDisplaySettings(string message = "")
        {
            Debug.Log($"DisplaySettings::ApplyDisplaySettings: {w}x{h}@{rate}");
            // The pending width, height, fullscreen flag and rate take effect only here;
            // afterwards currRes and currRate hold what was applied.
            Screen.SetResolution(w, h, fullScreenOn, rate);
            currRes = newRes;
            currRate = rate.ToString();
            Messaging.Send(new Message<Settings>
            {
                topic = CurrentDisplaySettingsTopic,
                args = new()
                {
                    availableResolutions = resolutionStrings.ToArray(),
                    currentResolution = newRes,
                    availableRefreshRates = refreshRateStrings.ToArray(),
                    currentRefreshRate = currRate,
                    isFullscreen = fullScreenOn
                }
            });
        }

        void RevertDisplaySettings(string message)
        {
            newRes = currRes;
            // currRes holds the spaced form from OnEnable or an earlier apply, so splitting on x
            // and parsing gives the width and height back.
            var values = newRes.Split('x');
            w = int.Parse(values[0]);
            h = int.Parse(values[1]);
            // The rate and the fullscreen flag come from the live screen, not from stored applied
            // values.
            rate = Screen.currentResolution.refreshRate;
            currRate = rate.ToString();
            fullScreenOn = Screen.fullScreen;
            SendDisplaySettings();
        }

        void SendDisplaySettings()
        {
            Messaging.Send(new Message<Settings>
            {
                topic = CurrentDisplaySettingsTopic,
                args = new()
                {
                    availableResolutions = resolutionStrings.ToArray(),
                    currentResolution = newRes,
                    availableRefreshRates = refreshRateStrings.ToArray(),
                    currentRefreshRate = currRate,
                    isFullscreen = fullScreenOn
                }
            });
        }
    }
}
