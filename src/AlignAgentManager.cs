/*
 * Keeps one process-wide table that maps each AlignInfo to the Aligner registered for it, with
 * every read and write taken under a single static lock. Callers register or replace agents with
 * SetAlignAgent, look them up with GetAlignAgent, and prune the table with DeleteUnusedAgent when
 * the set of AlignInfo values changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisionCommon;

namespace VisionAligner
{
    public class AlignAgentManager
    {
        private static Object _lock = new Object();

        /// <summary>
        /// Keys are matched with AlignInfo's own equality and hashing, so two AlignInfo objects
        /// share a slot only when those say they are equal.
        /// </summary>
        private static Dictionary<AlignInfo, Aligner> _AlignAgents = 
            new Dictionary<AlignInfo, Aligner>();

        public static void SetAlignAgent(AlignInfo alignInfo, Aligner aligner)
        {
            lock (_lock)
            {
                if (!_AlignAgents.ContainsKey(alignInfo))
                {
                    _AlignAgents.Add(alignInfo, aligner);
                }
                else
                {
                    _AlignAgents[alignInfo] = aligner;
                }
            }
        }

        public static Aligner GetAlignAgent(AlignInfo alignInfo)
        {
            lock (_lock)
            {
                if (_AlignAgents.ContainsKey(alignInfo))
                    return _AlignAgents[alignInfo];
            }

            // Reached when no agent is registered for the key, so callers must handle null.
            return null;
        }

        public static void DeleteUnusedAgent(List<AlignInfo> newAlignInfos)
        {
            lock (_lock)
            {
                // The keys are copied to a list first because removing entries while enumerating
                // the live key collection would throw.
                foreach (AlignInfo info in _AlignAgents.Keys.ToList())
                {
                    if (!newAlignInfos.Contains(info))
                    {
                        if (_AlignAgents.ContainsKey(info))
                        {
                            _AlignAgents.Remove(info);
                        }
                    }
                }
            }
        }

        public static bool IsNewAlignInfo(AlignInfo alignInfo)
        {
            lock (_lock)
            {
                if (!_AlignAgents.ContainsKey(alignInfo))
                {
                    return true;
                }

                return false;
            }
        }

        public static void Clear()
        {
            lock (_lock)
            {
                _AlignAgents.Clear();
            }
        }
    }
}
