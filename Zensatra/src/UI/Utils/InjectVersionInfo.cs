using UnityEngine;
using TMPro;

namespace Zensatra.UI.Utils
{
    /// <summary>
    /// Replaces version and commit id placeholders.
    /// </summary>
    public class InjectVersionInfo : MonoBehaviour
    {
        /// <summary>
        /// The target's text is used as a format string: {0} becomes the version and {1} the commit
        /// id. Literal braces must be doubled.
        /// </summary>
        public TextMeshProUGUI target;

        private void Awake()
        {
            // Runs in Awake, once. Calling it again would find no placeholders left.
            target.text = string.Format(target.text, Application.version, AutoVariables.CommitId);
        }
    }
}
