namespace Zensatra.Managers
{
    using Zensatra.Collections;
    using Zensatra.Protocol.Proto;
    using System.Security.Cryptography;
    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.SceneManagement;
    using UniTask = Cysharp.Threading.Tasks.UniTask;

    /// <summary>
    /// Volume groups. ZensatraAudioMixerChannel pairs each one with an exposed mixer variable.
    /// </summary>
    [System.Serializable]
    public enum VolumeChannel { Master, UITools, Scene, Call }
}
