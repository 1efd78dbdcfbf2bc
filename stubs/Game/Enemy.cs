// Stand-in for the game's enemy classes (Enemy, EnemyVision, EnemyOnScreen): an enemy sees the
// players near it, and chases one that it has seen and that is on screen.
using System.Collections.Generic;
using UnityEngine;

public class Enemy : MonoBehaviour
{
    public PlayerAvatar TargetPlayerAvatar;
    public float ChaseRange = 10f;

    private void Update()
    {
        var vision = GetComponent<EnemyVision>();
        var onScreen = GetComponent<EnemyOnScreen>();
        List<PlayerAvatar> all = SemiFunc.PlayerGetAll();
        foreach (PlayerAvatar player in SemiFunc.PlayerGetAllPlayerAvatarWithinRange(ChaseRange, transform.position))
        {
            if (!vision.VisionTriggered.TryGetValue(all.IndexOf(player), out bool seen) || !seen || !onScreen.GetOnScreen(player)) continue;
            SetChaseTarget(player);
            return;
        }
    }

    public void SetChaseTarget(PlayerAvatar player) => TargetPlayerAvatar = player;
}

public class EnemyVision : MonoBehaviour
{
    public Dictionary<int, bool> VisionTriggered = new Dictionary<int, bool>();
    public Dictionary<int, int> VisionsTriggered = new Dictionary<int, int>();
    public float VisionRange = 10f;

    private void Update()
    {
        List<PlayerAvatar> players = SemiFunc.PlayerGetAll();
        for (int index = 0; index < players.Count; index++)
        {
            PlayerAvatar player = players[index];
            if (!player.isDisabled && Vector3.Distance(player.transform.position, transform.position) <= VisionRange)
                VisionTrigger(index, player, false, false);
            else if (VisionTriggered.ContainsKey(index)) VisionTriggered[index] = false;
        }
    }

    public void VisionTrigger(int playerID, PlayerAvatar player, bool culled, bool playerNear)
    {
        VisionTriggered[playerID] = true;
        VisionsTriggered[playerID] = VisionsTriggered.TryGetValue(playerID, out int count) ? count + 1 : 1;
    }
}

public class EnemyOnScreen : MonoBehaviour
{
    public float OnScreenRange = 15f;

    public bool GetOnScreen(PlayerAvatar player) =>
        player != null && Vector3.Distance(player.transform.position, transform.position) <= OnScreenRange;
}
