namespace RepoRPG
{
    // ---------------- Shop stock --------------------------------------------------------

    public class ShopEntry
    {
        public GearItem item = null!;
        public int price;
        public bool featured;
        public bool locked;
        public bool sold;
        public string kind = "";          // "wearable"|"consumable"|"artifact"|"unique"|"salvage"
        public string id = "";            // entry id (unique id, consumable id, artifact name)
        public string key = "";           // consumables: the catalog's stock key
        public string section = "";       // "Featured" | "Consumables" | "Artifacts" | "Uniques" | "Salvage"
    }

    // ---------------- Buyback --------------------------------------------------------

    public class BuybackEntry
    {
        public GearItem item = new GearItem();
        public int price;
        public string uid = "";
    }

    // ---------------- Consumables ----------------------------------------------------

    public class ConsumableDef
    {
        public string id = "";
        public string name = "";
        public string desc = "";
        public int price;
        public EffectDef[] effects = System.Array.Empty<EffectDef>();
    }
}
