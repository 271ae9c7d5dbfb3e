// Stand-in for the game's level side: players, their health, the truck's spawn point, level changes.
using Photon.Pun;
using UnityEngine;

public class RunManager : MonoBehaviour
{
    // A failed level ends the run: game over.
    public void ChangeLevel(bool _completedLevel, bool _levelFailed) =>
        Console.WriteLine(_levelFailed ? "[Game] Level gescheitert: Game Over" : "[Game] Levelwechsel");
}

public class PlayerHealth : MonoBehaviour
{
    public int health;
    public int maxHealth;
}

public class PlayerAvatar : MonoBehaviour
{
    public PlayerHealth playerHealth;

    // Brings a dead player back where it lies, with 1 HP.
    public void Revive(bool _revivedByTruck)
    {
        if (playerHealth.health > 0) return;
        gameObject.SetActive(true);
        playerHealth.health = 1;
    }

    public void Spawn(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
    }
}

public class SpawnPoint : MonoBehaviour { }

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    private void Awake() => instance = this;
}

public static class SemiFunc
{
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
}
