/*
 * Reads ZDOMan's private next-id counter through reflection and counts which ids in a range still
 * resolve to a ZDO in this session. Check Available before reading Next.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ElsaRa.Core;

namespace ElsaRa
{
    static class ZdoIds
    {
        static readonly FieldInfo NextUidField = AccessTools.Field(typeof(ZDOMan), "m_nextUid");

        public static bool Available => NextUidField != null;
        public static uint Next => (uint)NextUidField.GetValue(ZDOMan.instance);

        /// <summary>
        /// The range is half-open, [first, last), so first equal to last gives 0. Two reads of Next
        /// therefore bracket exactly the ids issued between them.
        /// </summary>
        public static int CountExisting(uint first, uint last)
        {
            var session = ZDOMan.GetSessionID();
            var count = 0;
            for (uint uid = first; uid < last; uid++)
                if (ZDOMan.instance.GetZDO(new ZDOID(session, uid)) != null)
                    count++;
            return count;
        }
    }
}
