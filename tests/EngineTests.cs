/*
 * Pins down the engine loop's rules. Lifecycle callbacks run in order and Destroy is deferred.
 * Awake waits until the object is active, and Instantiate deep-copies with references remapped.
 * Coroutines nest and WaitForSeconds follows the frame time, transforms convert between local and
 * world space, and JsonUtility follows field rules. Each test builds objects, advances
 * EngineLoop.Frame, and removes what it made, because the engine's state is shared across tests.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Zensatra.Tests
{
    // The engine stand-in's rules the program rests on. One class: the engine's state is static.
    public class EngineTests
    {
        /// <summary>
        /// Log is static and shared by every Probe, so each test clears it first. other lets the
        /// Instantiate test check that references are remapped into the copy.
        /// </summary>
        class Probe : MonoBehaviour
        {
            public static List<string> Log = new List<string>();
            public Probe other;
            void Awake() => Log.Add("Awake");
            void OnEnable() => Log.Add("OnEnable");
            void Start() => Log.Add("Start");
            void Update() => Log.Add("Update");
            void LateUpdate() => Log.Add("LateUpdate");
            void OnDisable() => Log.Add("OnDisable");
            void OnDestroy() => Log.Add("OnDestroy");
        }

        /// <summary>
        /// Outer yields a nested iterator directly, then a coroutine started with StartCoroutine,
        /// covering both kinds of nesting.
        /// </summary>
        class Runner : MonoBehaviour
        {
            public List<string> Steps = new List<string>();
            public IEnumerator Outer()
            {
                Steps.Add("outer " + Time.frameCount);
                yield return Inner();
                yield return StartCoroutine(Waiter());
                Steps.Add("done " + Time.frameCount);
            }
            IEnumerator Inner() { yield return null; Steps.Add("inner " + Time.frameCount); }
            IEnumerator Waiter() { yield return new WaitForSeconds(0.25f); Steps.Add("waited " + Time.frameCount); }
        }

        [Fact]
        public void LifecycleRunsInOrderAndDestroyTakesEffectAtEndOfFrame()
        {
            Probe.Log.Clear();
            var go = new GameObject("probe");
            var p = go.AddComponent<Probe>();
            // AddComponent on an active object runs Awake and OnEnable at once; Start waits for
            // the first frame.
            Assert.Equal(new[] { "Awake", "OnEnable" }, Probe.Log);
            EngineLoop.Frame(0.1f);
            Assert.Equal(new[] { "Awake", "OnEnable", "Start", "Update", "LateUpdate" }, Probe.Log);

            Probe.Log.Clear();
            go.SetActive(false);
            // The frame passes while the object is inactive, and the log shows no Update or
            // LateUpdate for it.
            EngineLoop.Frame(0.1f);
            go.SetActive(true);
            Assert.Equal(new[] { "OnDisable", "OnEnable" }, Probe.Log);

            Probe.Log.Clear();
            Object.Destroy(go);
            // Destroy is deferred, so the object and component still test as alive until the frame
            // ends.
            Assert.True(go != null && p);
            EngineLoop.Frame(0.1f);
            // The destroying frame still runs Update and LateUpdate; OnDisable and OnDestroy
            // follow at its end.
            Assert.Equal(new[] { "Update", "LateUpdate", "OnDisable", "OnDestroy" }, Probe.Log);
            // The variables still hold references, but destroyed objects compare equal to null and
            // convert to false.
            Assert.True(go == null && p == null && !p);
            Assert.Null(GameObject.Find("probe"));
        }

        [Fact]
        public void AwakeWaitsUntilTheObjectIsActiveAndInstantiateCopiesTheHierarchy()
        {
            Probe.Log.Clear();
            var root = new GameObject("root");
            root.SetActive(false);
            var child = new GameObject("child");
            child.transform.SetParent(root.transform);
            var a = root.AddComponent<Probe>();
            var b = child.AddComponent<Probe>();
            a.other = b;
            // The root is inactive, so adding components runs no callbacks.
            Assert.Empty(Probe.Log);

            var copy = Object.Instantiate(root);
            var ca = copy.GetComponent<Probe>();
            var cb = copy.transform.Find("child").GetComponent<Probe>();
            Assert.Equal("root(Clone)", copy.name);
            // The copy's field points to the copy's own child, not to the original b.
            Assert.Same(cb, ca.other);
            Assert.Empty(Probe.Log);

            copy.SetActive(true);
            // Activation runs Awake then OnEnable for the root, then the same pair for the child.
            Assert.Equal(new[] { "Awake", "OnEnable", "Awake", "OnEnable" }, Probe.Log);
            Object.DestroyImmediate(root);
            Object.DestroyImmediate(copy);
        }

        [Fact]
        public void CoroutinesNestAndWaitForSeconds()
        {
            var r = new GameObject("runner").AddComponent<Runner>();
            int f0 = Time.frameCount;
            r.StartCoroutine(r.Outer());
            for (int i = 0; i < 6; i++) EngineLoop.Frame(0.1f);
            // The first step runs inside StartCoroutine at f0. Inner resumes one frame later, at
            // f0+1, and starts Waiter there. Frames f0+2, f0+3 and f0+4 add 0.1 s each, and 0.3 s
            // passes 0.25 at f0+4. Outer resumes in that same frame.
            Assert.Equal(new[] { $"outer {f0}", $"inner {f0 + 1}", $"waited {f0 + 4}", $"done {f0 + 4}" }, r.Steps);
            Object.DestroyImmediate(r.gameObject);
        }

        [Fact]
        public void TransformKeepsWorldAndLocalSpacesConsistent()
        {
            var parent = new GameObject("parent").transform;
            parent.position = new Vector3(1, 2, 3);
            parent.rotation = Quaternion.Euler(0, 90, 0);
            parent.localScale = new Vector3(2, 2, 2);
            var child = new GameObject("child").transform;
            child.SetParent(parent, false);
            child.localPosition = new Vector3(0, 0, 1);
            // The parent's 90° yaw turns local (0,0,1) into +x, and scale 2 makes that (2,0,0);
            // added to (1,2,3) it gives (3,2,3).
            Assert.True(child.position == new Vector3(3, 2, 3));
            Assert.True(child.forward == Vector3.right);
            Assert.True(parent.InverseTransformPoint(child.position) == child.localPosition);

            // Detaching with worldPositionStays keeps the world position and carries the parent's
            // scale of 2 into the child's own scale.
            child.SetParent(null, true);
            Assert.True(child.position == new Vector3(3, 2, 3) && child.lossyScale == new Vector3(2, 2, 2));
            // The target lies straight along +z from (3,2,3), so forward becomes Vector3.forward.
            child.LookAt(new Vector3(3, 2, 10));
            Assert.True(child.forward == Vector3.forward);
            Assert.True(Quaternion.Euler(child.eulerAngles) == child.rotation);
            Object.DestroyImmediate(parent.gameObject);
            Object.DestroyImmediate(child.gameObject);
        }

        [System.Serializable] class Inner { public int n = 7; }
        /// <summary>
        /// Combines a public field, a private [SerializeField] field, a property, a [Serializable]
        /// nested class and a list, to show which of them JsonUtility reads and writes.
        /// </summary>
        class Payload { public string name; [SerializeField] int hidden = 3; public int Prop { get; set; } = 5; public Inner inner; public List<int> list; public int Hidden => hidden; }

        [Fact]
        public void JsonUtilityFollowsUnitysFieldRules()
        {
            var json = JsonUtility.ToJson(new Payload { name = "a", Prop = 9 });
            // The property is left out. Null inner and list are written as default instances: n
            // stays 7 and the list is empty.
            Assert.Equal("{\"name\":\"a\",\"hidden\":3,\"inner\":{\"n\":7},\"list\":[]}", json);
            var p = JsonUtility.FromJson<Payload>("{\"name\":\"b\",\"hidden\":4,\"Prop\":1,\"inner\":{\"n\":2},\"list\":[1,2]}");
            // Prop stays 5 because properties are not read; hidden becomes 4 through
            // SerializeField.
            Assert.Equal(("b", 4, 5, 2, 2), (p.name, p.Hidden, p.Prop, p.inner.n, p.list.Count));
            Assert.Throws<System.ArgumentException>(() => JsonUtility.FromJson<Payload>("not json"));
        }
    }
}
