/*
 * Plain data shapes for the market file: a version, category definitions matched by keyword, and
 * overrides that pin a named valuable to a category. Arrays default to empty.
 */
using System;
using UnityEngine;

namespace RepoRPG
{
    /// <summary>Market data: categories matched by keyword, plus per-valuable category overrides.</summary>
    public class MarketFile
    {
        public int version;
        public MarketCatDef[] categories = Array.Empty<MarketCatDef>();
        public MarketOverride[] overrides = Array.Empty<MarketOverride>();
    }

    public class MarketCatDef
    {
        public string id = "";
        public string name = "";
        public string[] keywords = Array.Empty<string>();
    }

    public class MarketOverride
    {
        /// <summary>
        /// Matched against valuable names ignoring case. Load keeps the override only if its
        /// lowercased category is one of Market.Ids.
        /// </summary>
        public string valuable = "";
        public string category = "";
    }
}
