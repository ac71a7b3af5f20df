using System;
using System.Globalization;
using UnityEngine;
using TMPro;

namespace Zensatra.UI
{
    /// <summary>
    /// Class <c>TimeDisplay</c> displays the current time of the system in the immediate play mode window.
    /// </summary>
    public class TimeDisplay : MonoBehaviour
    {       
        /// <summary>
        /// The Time display game object reference.
        /// </summary>
        public TMP_Text TimeDisplayText;

        /// <summary>
        /// Custom format for displaying DateTime. See https://docs.microsoft.com/en-us/dotnet/standard/base-types/custom-date-and-time-format-strings
        /// </summary>
        [SerializeField, Tooltip("Custom format for displaying DateTime. See https://docs.microsoft.com/en-us/dotnet/standard/base-types/custom-date-and-time-format-strings")]
        private string customFormat;

        /// <summary>
        /// The current time format.
        /// </summary>
        private string systemFormat;

        /// <inheritdoc/>
        private void Start()
        {
            // An empty custom format falls back to the current culture's short time pattern, read
            // once at start, so culture changes later are not picked up.
            systemFormat = string.IsNullOrEmpty(customFormat) ? CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern : customFormat;
        }

        /// <inheritdoc/>
        private void Update()
        {
            // Formats every frame; an invalid custom format throws FormatException here on each
            // frame.
            TimeDisplayText.text = DateTime.Now.ToString(systemFormat);
        }
    }
}
