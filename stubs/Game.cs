// Stand-in for the game's snare flea, players and network manager: what the plugin reads or patches.
// NoInlining keeps the methods that the game calls directly patchable.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

public class CentipedeAI : MonoBehaviour
{
    public Transform modelContainer;
    public AudioSource creatureSFX;
    public PlayerControllerB clingingToPlayer;
    public bool isEnemyDead;
    public int currentBehaviourStateIndex;
#pragma warning disable CS0414 // read by the plugin's LateUpdate patch
    private bool clingingToCeiling;
#pragma warning restore CS0414

    private void Start() { }

    private void LateUpdate() { }

    private void OnDisable() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void fallFromCeiling() => clingingToCeiling = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopClingingToPlayer() => clingingToPlayer = null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillEnemy() => isEnemyDead = true;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public Transform playerGlobalHead;
        public bool isPlayerDead;
    }
}
