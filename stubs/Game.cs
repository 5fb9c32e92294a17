// Stand-in for the game's own classes that the plugin touches: the Ghost Girl's AI, the network
// manager with the local player, the player controller and the scan node. Their fields only; the
// game's behaviour is not here. A host fills them in as the game's prefabs do.
using UnityEngine;

public class DressGirlAI : MonoBehaviour
{
    public SkinnedMeshRenderer[] skinnedMeshRenderers;
    public MeshRenderer[] meshRenderers;
    public AudioSource creatureVoice;
    public AudioSource creatureSFX;
    public AudioSource heartbeatMusic;
    public AudioClip[] appearStaringSFX;
    public AudioClip breathingSFX;
    public AudioClip skipWalkSFX;

    /// <summary>
    /// The game's own set-up, which the engine calls once; the plugin's postfix runs after it.
    /// </summary>
    public void Start() { }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public GameNetcodeStuff.PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
    }
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public Camera gameplayCamera;
    }
}
