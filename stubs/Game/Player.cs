// Stand-in for the game's player classes (PlayerAvatar, PlayerHealth, PlayerController,
// PlayerTumble, PhysGrabObject, PlayerAvatarVisuals, PlayerHealthGrab, StaticGrabObject,
// PhysGrabber): only the members the add-on uses or looks up by name, doing the plain work.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Keeps each player's state in plain fields, which the frame loop changes through Update.
/// PlayerHealth counts down invincibility and the eye override. Hurt and heal calls go straight to
/// the RPC methods when offline, or by RPC to the view's owner in a room. A hit that takes health
/// to zero or below pins health at zero and calls PlayerDeath.
/// </summary>
public enum EyeOverrideState { None = 0, Red = 1 }

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public bool isLocal;
    public bool deadSet;
    public bool isDisabled;
    public string playerName;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PhysGrabber physGrabber;
    public PhotonView photonView;
    /// <summary>Footsteps played so far.</summary>
    public int footsteps;

    public void PlayerDeath(int enemyIndex)
    {
        deadSet = true;
        isDisabled = true;
    }

    public void Revive(bool revivedByTruck)
    {
        deadSet = false;
        isDisabled = false;
    }

    /// <summary>The helper's thank-you effect; nothing to show here.</summary>
    public void HealedOther() { }

    public void Footstep() => footsteps++;
}

public class PlayerHealth : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhotonView photonView;
    public int health = 100;
    public int maxHealth = 100;
    public float invincibleTimer;
    public EyeOverrideState eyeOverrideState;
    private float _eyeOverrideTimer;

    private void Update()
    {
        invincibleTimer = Mathf.Max(0f, invincibleTimer - Time.deltaTime);
        if (_eyeOverrideTimer > 0f && (_eyeOverrideTimer -= Time.deltaTime) <= 0f) eyeOverrideState = EyeOverrideState.None;
    }

    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        if (invincibleTimer > 0f || damage <= 0 || playerAvatar.deadSet) return;
        health -= damage;
        if (health > 0) return;
        health = 0;
        playerAvatar.PlayerDeath(enemyIndex);
    }

    /// <summary>Hurts this player on its owner's client.</summary>
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool hurtEffect)
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(HurtOtherRPC), photonView.Owner, damage, hurtPosition, savingGrace, enemyIndex, hurtEffect);
        else HurtOtherRPC(damage, hurtPosition, savingGrace, enemyIndex, hurtEffect);
    }

    public void HurtOtherRPC(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool hurtEffect) =>
        Hurt(damage, savingGrace, enemyIndex);

    /// <summary>Heals this player on its owner's client.</summary>
    public void HealOther(int healAmount, bool effect)
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(HealOtherRPC), photonView.Owner, healAmount, effect);
        else HealOtherRPC(healAmount, effect);
    }

    public void HealOtherRPC(int healAmount, bool effect)
    {
        if (playerAvatar.deadSet || healAmount <= 0) return;
        health = Mathf.Min(maxHealth, health + healAmount);
    }

    public void InvincibleSet(float time) => invincibleTimer = time;

    public void EyeMaterialOverride(EyeOverrideState state, float time, int priority)
    {
        eyeOverrideState = state;
        _eyeOverrideTimer = time;
    }

    public void EyeMaterialOverrideRPC(EyeOverrideState state, bool active) =>
        eyeOverrideState = active ? state : EyeOverrideState.None;
}

/// <summary>Walks the local avatar from the movement axes and plays a footstep every 0.8 m.</summary>
public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public Rigidbody rb;
    public float MoveSpeed = 3f;
    private float _stepDistance;

    private void Update()
    {
        if (playerAvatarScript == null || playerAvatarScript.isDisabled) return;
        var direction = new Vector3(SemiFunc.InputMovementX(), 0f, SemiFunc.InputMovementY());
        if (direction.sqrMagnitude <= 0f)
        {
            if (rb != null) rb.velocity = Vector3.zero;
            return;
        }
        Vector3 step = direction.normalized * MoveSpeed * Time.deltaTime;
        playerAvatarScript.transform.position += step;
        if (rb != null) rb.velocity = direction.normalized * MoveSpeed;
        _stepDistance += step.magnitude;
        if (_stepDistance < 0.8f) return;
        _stepDistance = 0f;
        playerAvatarScript.Footstep();
    }
}

/// <summary>The ragdoll state; pressing Space while tumbling asks to stand up.</summary>
public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public bool isTumbling;
    public float tumbleOverrideTimer;

    private void Update()
    {
        tumbleOverrideTimer = Mathf.Max(0f, tumbleOverrideTimer - Time.deltaTime);
        if (playerAvatar.isLocal && isTumbling && tumbleOverrideTimer <= 0f && Input.GetKeyDown(KeyCode.Space))
            TumbleRequest(false, true);
    }

    public void TumbleRequest(bool isTumbling, bool playerInput) => TumbleSet(isTumbling, playerInput);

    public void TumbleSet(bool isTumbling, bool playerInput) => this.isTumbling = isTumbling;

    public void TumbleOverrideTime(float time) => tumbleOverrideTimer = time;
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (rb == null) return;
        rb.velocity = Vector3.zero;
        rb.angularVelocity = Vector3.zero;
    }
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public Vector3 visualPosition;
}

/// <summary>The grab point on a player's health; the game hides it while its player is alive.</summary>
public class PlayerHealthGrab : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public StaticGrabObject staticGrabObject;
    public Transform hideTransform;
    public AnimationCurve hideCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
    public float hideLerp;
    public bool colliderActive = true;
    public Collider physCollider;
    public Transform followTransform;

    private void Update()
    {
        if (followTransform != null) transform.position = followTransform.position;
        if (!playerAvatar.deadSet) hideLerp = Mathf.Min(1f, hideLerp + Time.deltaTime * 4f);
        if (hideLerp <= 0f) return;
        hideTransform.localScale = new Vector3(1f, Mathf.Max(0f, hideCurve.Evaluate(hideLerp)), 1f);
        colliderActive = false;
        physCollider.enabled = false;
    }
}

public class StaticGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
}

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool isLocal;
}
