/*
 * Serialized as the ascension field of the account file and recreated empty when missing. highest
 * starts at -1.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    /// <summary>Account-wide ascension state.</summary>
    [System.Serializable]
    public class AscensionSave
    {
        public int version = 1;
        public int highest = -1;                 // ever won a run
        public List<NodeRank> classBest = new List<NodeRank>();
        public List<int> rewarded = new List<int>();
        public int nextPick = -1;
    }
}
