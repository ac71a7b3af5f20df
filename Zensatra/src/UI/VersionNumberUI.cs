/*
 * Writes the app version and build commit id into this object's TextMeshProUGUI in Start, as "v",
 * the version, then the id in parentheses.
 */
using UnityEngine;
using TMPro;

namespace Zensatra.UI
{
    public class VersionNumberUI : MonoBehaviour
    {
        private TextMeshProUGUI text;

        private void Awake()
        {
            text = GetComponent<TextMeshProUGUI>();
        }

        private void Start()
        {
            text.text = $"v{Application.version} ({AutoVariables.CommitId})";
        }
    }
}
