/*
 * Stand-in for the game's own types that HDRender reads: the local player's controller with its
 * cameras and whereabouts, and the singletons that hold it, the spectate camera and the HUD's
 * screen-effect volumes. Each singleton is set in Awake, as the game's are.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public Camera gameplayCamera;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public PlayerControllerB spectatedPlayerScript;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public GameNetcodeStuff.PlayerControllerB localPlayerController;
    private void Awake() => Instance = this;
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public Camera spectateCamera;
    private void Awake() => Instance = this;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public Volume drunknessFilter, poisonFilter, insanityScreenFilter, flashbangScreenFilter, CadaverBloomFilter, underwaterScreenFilter;
    private void Awake() => Instance = this;
}
