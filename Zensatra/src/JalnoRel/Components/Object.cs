/*
 * Spawns preconfigured objects on request from "Spawn object" messages. The JSON payload names an
 * id and an args string. The first configured entry with a matching id spawns its object relative
 * to the avatar. The args reach the new object only if it has an IHandleObjectSpawnArgs component,
 * and the tablet is then hidden. An unknown id only logs a warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zensatra.Interfaces;
using Zensatra.JalnoRel.UI;
using Zensatra.UI;

namespace Zensatra.JalnoRel.Components
{
   public class Object : MonoBehaviour
   {
      /// <summary>
      /// Inspector-filled table from message id to spawner; ids are compared exactly,
      /// case-sensitively.
      /// </summary>
      [SerializeField]
      private List<ObjectSpawn> objectSpawns = new List<ObjectSpawn>();

      [Serializable]
      private class ObjectSpawn
      {
         public string id;

         public SpawnObject spawner;
      }

      public const string SpawnObjectTopic = "Spawn object";

      [Serializable]
      public struct ObjectSpawnMessage
      {
         public string id;
         public string args;
      }

      private void OnEnable()
      {
         Messaging.AddListener(SpawnObjectTopic, SpawnObject);
      }

      private void OnDisable()
      {
         Messaging.RemoveListener(SpawnObjectTopic, SpawnObject);
      }

      private void SpawnObject(string payload)
      {
         ObjectSpawnMessage msg = JsonUtility.FromJson<ObjectSpawnMessage>(payload);
         // If several entries share an id, only the first in list order is ever used.
         ObjectSpawn objectSpawn = objectSpawns.FirstOrDefault(s => s.id.Equals(msg.id));
         if(objectSpawn != null)
         {
            GameObject spawnedObject = objectSpawn.spawner.SpawnRelativeToAvatar();
            IHandleObjectSpawnArgs handler = spawnedObject.GetComponent<IHandleObjectSpawnArgs>();
            if (handler != null)
            {
               handler.HandleObjectSpawnArgs(msg.args);
            }
            // The tablet is hidden only after a successful spawn; an unknown id leaves it open.
            JalnoRel.UI.Tablet.Hide();
         }
         else
         {
            Debug.LogWarning("Object::OnReceiveMessage: Unidentified object " + msg.id);
         }
      }
   }
}
