using UnityEngine;
using Zensatra.Managers;

namespace Zensatra.JalnoRel
{
    namespace Components
    {
        /// <summary>
        /// Created automatically on startup, with the components below it.
        /// </summary>
        [InstantiateOnStart]
        public class Components : ZensatraManager<Components>
        {
            // This component is instantiated on JalnoRel startup.
        }
    }
}
