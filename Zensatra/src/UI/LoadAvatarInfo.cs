/*
 * Each time the object is enabled, fills two labels with the authenticated user's name and email.
 * If the authentication manager reports any status other than LoggedIn, both labels are blanked
 * instead.
 */
using Zensatra.Auth;
using Zensatra.Managers;
using TMPro;
using UnityEngine;

namespace Zensatra.UI
{
    public class LoadAvatarInfo : MonoBehaviour
    {
        public TextMeshProUGUI UserName;
        public TextMeshProUGUI UserEmail;
    
        private void OnEnable()
        {
            string name, email;
            if(ZensatraManager<AuthenticationTools>.Instance.loginStatus == AuthenticationTools.LoginStatus.LoggedIn)
            {
                name = ZensatraManager<AuthenticationTools>.Instance.authenticatedUser.Name;
                email = ZensatraManager<AuthenticationTools>.Instance.authenticatedUser.Email;
            }
            else
            {
                name = "";
                email = "";
            }
        
            // The null-conditional calls skip a label that is null.
            UserName?.SetText(name);
            UserEmail?.SetText(email);
        }
    }
}
