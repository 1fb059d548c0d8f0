// Stand-in for uGUI's EventSystem (UnityEngine.UI): a scene's UI input; the game's UI takes clicks only while one is enabled.

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour { }
}
