// Stand-in for the game's run, input, HUD and locale classes (SemiFunc, RunManager, InputManager,
// HUDCanvas, LocalizationManager): only the members the add-on uses or looks up by name.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    public static PlayerAvatar PlayerAvatarLocal() => PlayerAvatar.instance;
    public static bool MenuLevel() => RunManager.instance != null && RunManager.instance.levelIsMenu;
    public static bool RunIsShop() => RunManager.instance != null && RunManager.instance.levelIsShop;
    public static bool RunIsLevel() => RunManager.instance != null && !RunManager.instance.levelIsMenu && !RunManager.instance.levelIsShop;
    public static bool IsMultiplayer() => PhotonNetwork.CurrentRoom != null;
    public static float InputMovementX() => InputManager.instance.GetMovementX();
    public static float InputMovementY() => InputManager.instance.GetMovementY();

    /// <summary>Every player in the scene, in the order they joined.</summary>
    public static List<PlayerAvatar> PlayerGetAll() =>
        Object.FindObjectsOfType<PlayerAvatar>().OrderBy(p => p.GetInstanceID()).ToList();

    public static List<PlayerAvatar> PlayerGetAllPlayerAvatarWithinRange(float range, Vector3 position) =>
        PlayerGetAll().Where(p => !p.isDisabled && Vector3.Distance(p.transform.position, position) <= range).ToList();
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public bool levelIsShop;
    public bool levelIsMenu;

    private void Awake() => instance = this;
}

/// <summary>Movement from the held W, A, S and D keys.</summary>
public class InputManager : MonoBehaviour
{
    public static InputManager instance;

    private void Awake() => instance = this;

    public float GetMovementX() => Axis(KeyCode.D, KeyCode.A);
    public float GetMovementY() => Axis(KeyCode.W, KeyCode.S);
    public Vector2 GetMovement() => new Vector2(Axis(KeyCode.D, KeyCode.A), Axis(KeyCode.W, KeyCode.S));

    private static float Axis(KeyCode positive, KeyCode negative) =>
        (Input.GetKey(positive) ? 1f : 0f) - (Input.GetKey(negative) ? 1f : 0f);
}

public class HUDCanvas : MonoBehaviour
{
    public static HUDCanvas instance;

    private void Awake() => instance = this;
}

public static class LocalizationManager
{
    /// <summary>The language code the player picked in the game's settings.</summary>
    public static string CurrentLocale = "en";
}
