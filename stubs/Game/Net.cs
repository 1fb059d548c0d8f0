// Stand-in for the game's NetworkManager, NetworkConnect, GameManager, PunManager, AssetManager and AudioManager (Assembly-CSharp).
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

/// <summary>
/// Singletons register in Awake. When a player joins, the master client spawns their avatar 3 units
/// along x per actor number, and Photon events go to an empty handler.
/// </summary>
public class NetworkManager : MonoBehaviourPunCallbacks, IOnEventCallback
{
    public static NetworkManager instance;
    void Awake() => instance = this;

    /// <summary>A player joined the room: the host spawns an avatar for them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnPlayerEnteredRoom(Player newPlayer)
    {
        Debug.Log(newPlayer.NickName + " joined the room");
        if (PhotonNetwork.IsMasterClient) LevelGenerator.SpawnAvatar(newPlayer, Vector3.right * 3f * newPlayer.ActorNumber);
    }

    public void OnEvent(EventData photonEvent) => OnEventReceivedCustom(photonEvent);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEventReceivedCustom(EventData photonEvent) { }
}

public class NetworkConnect : MonoBehaviourPunCallbacks
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnConnectedToMaster() { }
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public int gameMode, maxPlayers = 6, maxPlayersPhoton = 20;
    public bool matchmakingMaxPlayers = true;
    void Awake() => instance = this;
    public void SetMaxPlayers(int max) { maxPlayers = max; if (PhotonNetwork.CurrentRoom != null) PhotonNetwork.CurrentRoom.MaxPlayers = max; }
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;
    void Awake() => instance = this;
    /// <summary>Sets a run stat for everyone in the room.</summary>
    public void SetRunStatSet(string statName, int value) => StatsManager.instance.runStats[statName] = value;
}

public class AssetManager : MonoBehaviour { public static AssetManager instance; public Vector3 physDisabledPosition = new Vector3(0f, -500f, 0f); void Awake() => instance = this; }

public class AudioManager : MonoBehaviour { public static AudioManager instance; void Awake() => instance = this; }
