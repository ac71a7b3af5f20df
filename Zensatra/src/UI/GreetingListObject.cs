/*
 * Asset of greeting templates grouped three ways: generic, per weekday and per time of day. Each
 * list is a pool for a random pick.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zensatra.UI
{
    [CreateAssetMenu(menuName = "Zensatra/UI/Greeting List Object", fileName = "New GreetingListObject")]
    public class GreetingListObject : ScriptableObject
    {
        public List<string> GenericGreetingText;

        public List<string> MondayGreetingText;
        public List<string> TuesdayGreetingText;
        public List<string> WednesdayGreetingText;
        public List<string> ThursdayGreetingText;
        public List<string> FridayGreetingText;
        public List<string> SaturdayGreetingText;
        public List<string> SundayGreetingText;

        /// <summary>
        /// Time-of-day lists are chosen by local hour: before 6 is night, before 12 morning, before
        /// 17 afternoon, otherwise evening.
        /// </summary>
        public List<string> MorningGreetingText;
        public List<string> AfternoonGreetingText;
        public List<string> EveningGreetingText;
        public List<string> NightGreetingText;
    }
}
