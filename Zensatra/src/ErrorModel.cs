/*
 * Shows an error message in a text field, and on Awake points its ManipulatorForwarder at the
 * parent object, so this object needs a parent.
 */
using Zensatra.Tools;
using TMPro;
using UnityEngine;

[RequireComponent(typeof(ManipulatorForwarder))]
public class ErrorModel : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI errorText;

    private void Awake()
    {
        GetComponent<ManipulatorForwarder>().Root = this.transform.parent.gameObject;
    }

    public void SetErrorText(string error )
    {
        errorText.text = error;
    }
}
