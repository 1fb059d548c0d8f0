/*
 * Clears the map tool's mapToggled flag through Game.Set when it is set. Does nothing when no map
 * tool instance exists.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime
    {
        // Closes the game's map tool while the menu is open.
        private void HideMapWhileMenu()
        {
            MapToolController map = MapToolController.instance;
            if (map == null) { return; }
            if (Game.Get<bool>(map, "mapToggled", false)) { Game.Set<bool>(map, "mapToggled", false); }
        }
    }
}
