/*
 * Keeps a name-keyed publish/subscribe registry with a separate table for each of seven listener
 * signatures. StartListening adds a listener to the delegate stored under a name, StopListening
 * removes it, and TriggerEvent calls whatever delegate the name holds with the given argument.
 * Each pair of methods for one argument type touches only its own table, so C# overload resolution
 * on the listener or argument type decides which table is used. Awake must run before any other
 * method, because every table is created there.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zensatra.Managers
{
    /// <summary>
    /// Events are looked up by name in a separate table for each argument type. The same name used
    /// with different argument types gives independent events.
    /// </summary>
    [AllowImplicitInstantiation]
    public class EventManager : ZensatraManager<EventManager>
    {
        /// <summary>
        /// One table per listener signature, each mapping an event name to a multicast delegate; a
        /// null or missing name throws ArgumentNullException from the dictionary lookup, while an
        /// empty string works as an ordinary key.
        /// </summary>
        private Dictionary<string, Action> eventDictionary;
        private Dictionary<string, Action<bool>> boolEventDictionary;
        private Dictionary<string, Action<string>> stringEventDictionary;
        private Dictionary<string, Action<float>> floatEventDictionary;
        private Dictionary<string, Action<List<string>>> stringListEventDictionary;
        private Dictionary<string, Action<GameObject>> goEventDictionary;
        private Dictionary<string, Action<Vector3>> vectorEventDictionary;

        protected override void Awake()
        {
            base.Awake();
            // The tables are created in Awake, so calling the manager before Awake would find them
            // null.
            eventDictionary = new Dictionary<string, Action>();
            boolEventDictionary = new Dictionary<string, Action<bool>>();
            stringEventDictionary = new Dictionary<string, Action<string>>();
            floatEventDictionary = new Dictionary<string, Action<float>>();
            stringListEventDictionary = new Dictionary<string, Action<List<string>>>();
            goEventDictionary = new Dictionary<string, Action<GameObject>>();
            vectorEventDictionary = new Dictionary<string, Action<Vector3>>();
        }

        // No parameters
        public void StartListening(string eventName, Action listener)
        {
            // Delegates are immutable, so the combined delegate has to be written back into the
            // dictionary.
            if (eventDictionary.TryGetValue(eventName, out var thisEvent))
            {
                // Adding a listener that is already subscribed adds it again, so one trigger calls
                // it twice and one StopListening removes only one of the copies.
                thisEvent += listener;
                eventDictionary[eventName] = thisEvent;
            }
            else
            {
                // The failed lookup left thisEvent null, and adding to a null delegate yields a
                // delegate holding only this listener.
                thisEvent += listener;
                eventDictionary.Add(eventName, thisEvent);
            }
        }


        /// <summary>
        /// Removing the last listener stores null under the name rather than removing the key.
        /// </summary>
        public void StopListening(string eventName, Action listener)
        {
            // A name that was never subscribed is left untouched, so stopping before starting is a
            // no-op rather than an error.
            if (eventDictionary.TryGetValue(eventName, out var thisEvent))
            {
                // Subtraction removes the last matching entry of the invocation list; if the
                // listener was never added, the delegate comes back unchanged and is written back
                // as is.
                thisEvent -= listener;
                eventDictionary[eventName] = thisEvent;
            }
        }

        // Bool parameter
        public void StartListening(string eventName, Action<bool> listener)
        {
            // Same add-and-write-back steps as the no-parameter version, against the bool table
            // only.
            if (boolEventDictionary.TryGetValue(eventName, out var thisEvent))
            {
                thisEvent += listener;
                boolEventDictionary[eventName] = thisEvent;
            }
            else
            {
                thisEvent += listener;
                boolEventDictionary.Add(eventName, thisEvent);
            }
        }


        public void StopListening(string eventName, Action<bool> listener)
        {
            if (boolEventDictionary.TryGetValue(eventName, out var thisEvent))
            {
                thisEvent -= listener;
                boolEventDictionary[eventName] = thisEvent;
            }
        }

        // String Parameter
        public void StartListening(string eventName, Action<string> listener)
        {
            // A listener added here is never reached by the no-parameter TriggerEvent, even under
            // the same name, since that call reads a different table.
            if (stringEventDictionary.TryGetValue(eventName, out var thisEvent))
            {
                thisEvent += listener;
                stringEventDictionary[eventName] = thisEvent;
            }
            else
            {
                thisEvent += listener;
                stringEventDictionary.Add(eventName, thisEvent);
            }
        }


        public void StopListening(string eventName, Action<string> listener)
        {
            if (stringEventDictionary.TryGetValue(eventName, out var thisEvent))
            {
                thisEvent -= listener;
                stringEventDictionary[eventName] = thisEvent;
            }
        }

        // Float Parameter
        public void StartListening(string eventName, Action<float> listener)
        {
            // Listeners run in the order they were added, because a multicast delegate invokes its
            // list in order.
            if (floatEventDictionary.TryGetValue(eventName, out var thisEvent))
            {
                thisEvent += listener;
                floatEventDictionary[eventName] = thisEvent;
            }
            else
            {
                thisEvent += listener;
                floatEventDictionary.Add(eventName, thisEvent);
            }
        }


        public void StopListening(string eventName, Action<float> listener)
        {
            if (floatEventDictionary.TryGetValue(eventName, out var thisEvent))
            {
                thisEvent -= listener;
                floatEventDictionary[eventName] = thisEvent;
            }
        }

        // Object Parameter
        public void StartListening(string eventName, Action<GameObject> listener)
        {
            // Only the GameObject table is touched, so a name shared with any other argument type
            // keeps its own listeners.
            if (goEventDictionary.TryGetValue(eventName, out var thisEvent))
            {
                thisEvent += listener;
                goEventDictionary[eventName] = thisEvent;
            }
            else
            {
                thisEvent += listener;
                goEventDictionary.Add(eventName, thisEvent);
            }
        }


        public void StopListening(string eventName, Action<GameObject> listener)
        {
            if (goEventDictionary.TryGetValue(eventName, out var thisEvent))
            {
                thisEvent -= listener;
                goEventDictionary[eventName] = thisEvent;
            }
        }

        /// <summary>
        /// Listeners are found by argument type, so an Action&lt;List&lt;string&gt;&gt; lands here
        /// and never in the string table.
        /// </summary>
        public void StartListening(string eventName, Action<List<string>> listener)
        {
            if (stringListEventDictionary.TryGetValue(eventName, out var thisEvent))
            {
                thisEvent += listener;
                stringListEventDictionary[eventName] = thisEvent;
            }
            else
            {
                thisEvent += listener;
                stringListEventDictionary.Add(eventName, thisEvent);
            }
        }


        public void StopListening(string eventName, Action<List<string>> listener)
        {
            if (stringListEventDictionary.TryGetValue(eventName, out var thisEvent))
            {
                thisEvent -= listener;
                stringListEventDictionary[eventName] = thisEvent;
            }
        }


        // Vector3 Parameter
        public void StartListening(string eventName, Action<Vector3> listener)
        {
            // Matches the other overloads: the combined delegate must be stored back or the
            // addition is lost.
            if (vectorEventDictionary.TryGetValue(eventName, out var thisEvent))
            {
                thisEvent += listener;
                vectorEventDictionary[eventName] = thisEvent;
            }
            else
            {
                thisEvent += listener;
                vectorEventDictionary.Add(eventName, thisEvent);
            }
        }


        public void StopListening(string eventName, Action<Vector3> listener)
        {
            if (vectorEventDictionary.TryGetValue(eventName, out var thisEvent))
            {
                thisEvent -= listener;
                vectorEventDictionary[eventName] = thisEvent;
            }
        }


        /// <summary>
        /// A name whose last listener was removed holds null, and triggering it does nothing. A
        /// listener that throws stops the listeners after it.
        /// </summary>
        public void TriggerEvent(string eventName)
        {
            Action thisEvent = null;
            // The delegate is read once into a local, so a listener that starts or stops listeners
            // during this call changes the stored value but not the list being invoked now.
            if (eventDictionary.TryGetValue(eventName, out thisEvent))
            {
                thisEvent?.Invoke();
            }
        }

        public void TriggerEvent(string eventName, bool param)
        {
            Action<bool> thisEvent = null;
            if (boolEventDictionary.TryGetValue(eventName, out thisEvent))
            {
                // The bool value is passed unchanged to every listener in the list.
                thisEvent?.Invoke(param);
            }
        }

        /// <summary>
        /// Because of the default argument, a call with only a name resolves to the no-parameter
        /// overload, not to this one.
        /// </summary>
        public void TriggerEvent(string eventName, string param = null)
        {
            // A bare null argument matches the string, List<string> and GameObject overloads
            // alike, so such a call needs a cast to pick one table.
            Action<string> thisEvent = null;
            if (stringEventDictionary.TryGetValue(eventName, out thisEvent))
            {
                thisEvent?.Invoke(param);
            }
        }

        public void TriggerEvent(string eventName, float param)
        {
            Action<float> thisEvent = null;
            if (floatEventDictionary.TryGetValue(eventName, out thisEvent))
            {
                // An int argument, such as TriggerEvent("x", 3), converts implicitly to 3f and
                // comes here, since float is the only numeric parameter.
                thisEvent?.Invoke(param);
            }
        }

        public void TriggerEvent(string eventName, List<string> param)
        {
            Action<List<string>> thisEvent = null;
            if (stringListEventDictionary.TryGetValue(eventName, out thisEvent))
            {
                // List<string> is a reference type, so each listener receives the same list object
                // and sees changes made to it by earlier listeners.
                thisEvent?.Invoke(param);
            }
        }

        public void TriggerEvent(string eventName, GameObject go)
        {
            Action<GameObject> thisEvent = null;
            if (goEventDictionary.TryGetValue(eventName, out thisEvent))
            {
                // The GameObject is passed as given, including null, and each listener must handle
                // that itself.
                thisEvent?.Invoke(go);
            }
        }

        public void TriggerEvent(string eventName, Vector3 vec)
        {
            Action<Vector3> thisEvent = null;
            if (vectorEventDictionary.TryGetValue(eventName, out thisEvent))
            {
                // Vector3 is a struct, so each listener gets its own copy and changes inside one
                // listener do not reach the next.
                thisEvent?.Invoke(vec);
            }
        }
    }
}
