/*
 * Chooses a spawn point among objects tagged Respawn, using a random point on the mesh surface
 * when the chosen object has a MeshFilter.
 */
using Zensatra.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace Zensatra.Testing
{
    public class SpawnTestTools : MonoBehaviour
    {
        public GameObject Prefab;

        private void FindSpawnPoint(out Vector3 spawnPoint)
        {
            GameObject[] spawnPoints = GameObject.FindGameObjectsWithTag("Respawn");
            if (spawnPoints.Length > 0)
            {
                // The int overload of Random.Range excludes the maximum, so the index stays
                // between 0 and Length-1. With no tagged objects, the point falls back to
                // Vector3.zero.
                int rand = Random.Range(0, spawnPoints.Length);
                GameObject obj = spawnPoints[rand];

                MeshFilter mf = obj.GetComponent<MeshFilter>();
                if (mf != null)
                {
                    spawnPoint = SelectRandomMeshPoints.GetRandomPointOnSurface(mf);
                    return;
                }
                else
                {
                    spawnPoint = obj.transform.position;
                    return;
                }
            }
            spawnPoint = Vector3.zero;
        }
    }

}
