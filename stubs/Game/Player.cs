// Stand-in for the game's player: info, golfer, movement, input, hits and ball, written from what the mod calls.
using System;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Models a player as components that print events instead of simulating physics. Each frame
/// PlayerInput copies the stick into PlayerMovement, shortened to length 1 if longer, and movement
/// advances by Speed times the elapsed seconds along it. Ice items freeze a Hittable for four
/// seconds, during which swings, jumps and dives fail and Speed is 0. A swing runs
/// TryStartChargingSwing, then ChargeSwing, then ReleaseSwingChargeInternal, which counts the
/// stroke and moves the ball along +z; at charge 1, Power rule 1 and 45°, the loft is 0.4 + 0.6 ×
/// sin 90° = 1, so the ball goes 250 m minus half the wind speed.
/// </summary>
public readonly struct PlayerId
{
    public ulong Guid { get; }

    public PlayerId(ulong guid) => Guid = guid;
}

/// <summary>One player: who it is and its parts.</summary>
public class PlayerInfo : NetworkBehaviour
{
    public PlayerId PlayerId;
    public string PlayerName = "Player";
    // 0 for the leader of the match; item boxes give by standing.
    public int Standing;

    public PlayerGolfer AsGolfer => GetComponent<PlayerGolfer>();
    public PlayerMovement Movement => GetComponent<PlayerMovement>();
    public PlayerInput Input => GetComponent<PlayerInput>();
    public PlayerInventory Inventory => GetComponent<PlayerInventory>();
    public Hittable AsHittable => GetComponent<Hittable>();

    public void UserCode_RpcInformOfFlashCameraHit__Single(float distance) =>
        GameScreen.Print($"A camera flash goes off in {PlayerName}'s face: the screen turns white.");

    public void LocalPlayerActivateElectromagnetShield(ItemUseId itemUseId) =>
        GameScreen.Print($"An electromagnet shield surrounds {PlayerName}.");

    public void LocalPlayerActivateJumboBurgerGiantForm(ItemUseId itemUseId) =>
        GameScreen.Print($"{PlayerName} eats a jumbo burger and grows giant.");
}

/// <summary>Aiming and swinging.</summary>
public class PlayerGolfer : NetworkBehaviour
{
    public const float MAX_PITCH = 60f;
    // A full-power swing at the best angle carries the ball this far.
    private const float FULL_DRIVE_METRES = 250f;
    private const float FUMBLE_METRES = 2f;

    public float SwingPitch { get; private set; } = 30f;
    public bool IsChargingSwing { get; private set; }
    // How far the bar was charged (1 = full, above 1 = overcharge).
    public float SwingCharge { get; private set; }
    public GolfBall OwnBall;

    public PlayerInfo PlayerInfo => GetComponent<PlayerInfo>();

    public void SetPitch(float pitch) => SetPitchInternal(pitch);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPitchInternal(float pitch)
    {
        SwingPitch = Mathf.Clamp(pitch, 0f, MAX_PITCH);
        GameScreen.Print($"Aim: {SwingPitch:0.#}°");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryStartChargingSwing()
    {
        if (OwnBall == null)
        {
            GameScreen.Print("There is no ball to hit here.");
            return false;
        }
        if (PlayerInfo.AsHittable.FrozenState != Hittable.FrozenStateKind.Unfrozen)
        {
            GameScreen.Print("You are frozen and cannot swing.");
            return false;
        }
        IsChargingSwing = true;
        SwingCharge = 0f;
        return true;
    }

    /// <summary>Charges the bar to <paramref name="normalizedPower"/> (1 is full) and shows it.</summary>
    public void ChargeSwing(float normalizedPower)
    {
        if (!IsChargingSwing) return;
        SwingCharge = Mathf.Clamp(normalizedPower, 0f, 1f + GameManager.GolfSettings.MaxSwingOvercharge);
        if (SingletonBehaviour<SwingPowerBarUi>.HasInstance)
            SingletonBehaviour<SwingPowerBarUi>.Instance.SetNormalizedPower(SwingCharge, SwingCharge);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseSwingChargeInternal(bool isForcedFumble)
    {
        if (!IsChargingSwing) return;
        IsChargingSwing = false;

        GolfBall ball = OwnBall;
        ball.ServerLastStrokePosition = ball.transform.position;
        CourseManager.CountStroke(this);

        float metres;
        if (isForcedFumble)
        {
            metres = FUMBLE_METRES;
            GameScreen.Print($"The club slips out of your hands: the ball trickles {metres:0} m.");
        }
        else
        {
            // The Swing Power rule scales every swing, as gameplay reads it.
            float power = SwingCharge * MatchSetupRules.GetValue(MatchSetupRules.Rule.Power);
            float loft = 0.4f + 0.6f * Mathf.Sin(2f * SwingPitch * Mathf.PI / 180f);
            float wind = SingletonNetworkBehaviour<WindManager>.HasInstance ? SingletonNetworkBehaviour<WindManager>.Instance.NetworkcurrentWindSpeed * 0.5f : 0f;
            metres = Math.Max(0f, power * FULL_DRIVE_METRES * loft - wind);
            GameScreen.Print($"You swing at {SwingPitch:0.#}° with {power * 100f:0}% power: the ball flies {metres:0} m.");
        }
        ball.transform.position = ball.transform.position + new Vector3(0f, 0f, metres);
    }
}

public enum DiveType
{
    Dive,
}

/// <summary>Walking, jumping and diving.</summary>
public class PlayerMovement : NetworkBehaviour
{
    private const float RUN_SPEED = 7f;
    private const float WALK_FACTOR = 0.4f;
    private const float BOOST_FACTOR = 1.5f;
    private const float BOOST_SECONDS = 5f;

    public Vector2 moveVector2d;
    public Vector2 rawMoveVector2d;
    private float boostUntil;
    private float lastUpdateTime = -1f;
    private string lastShown = string.Empty;

    private bool IsFrozen => GetComponent<Hittable>().FrozenState != Hittable.FrozenStateKind.Unfrozen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryTriggerJump()
    {
        if (IsFrozen) return false;
        GameScreen.Print("You jump.");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryDiveInternal(DiveType type)
    {
        if (IsFrozen) return false;
        GameScreen.Print("You dive forward.");
        return true;
    }

    public void InformOfPerfectShotAtTeeOff()
    {
        boostUntil = Time.unscaledTime + BOOST_SECONDS;
        GameScreen.Print($"Speed boost: you run faster for {BOOST_SECONDS:0} s.");
    }

    public float Speed
    {
        get
        {
            float speed = RUN_SPEED * MatchSetupRules.GetValue(MatchSetupRules.Rule.Speed);
            if (GetComponent<PlayerInput>().IsHoldingWalk) speed *= WALK_FACTOR;
            if (Time.unscaledTime < boostUntil) speed *= BOOST_FACTOR;
            return IsFrozen ? 0f : speed;
        }
    }

    // Moves the player and shows where it is heading whenever that changes.
    private void Update()
    {
        float now = Time.unscaledTime;
        float elapsed = lastUpdateTime < 0f ? 0f : now - lastUpdateTime;
        lastUpdateTime = now;
        float length = (float)Math.Sqrt(moveVector2d.x * moveVector2d.x + moveVector2d.y * moveVector2d.y);
        float speed = length > 0f ? Speed : 0f;
        if (length > 0f)
        {
            float step = speed * elapsed / length;
            transform.position = transform.position + new Vector3(moveVector2d.x * step, 0f, moveVector2d.y * step);
        }
        string shown = length > 0f ? $"You move {Heading(moveVector2d)} at {speed:0.#} m/s." : "You stand still.";
        if (shown != lastShown && (length > 0f || lastShown.Length > 0)) GameScreen.Print(shown);
        lastShown = shown;
    }

    private static string Heading(Vector2 v)
    {
        string forward = v.y > 0f ? "forward" : v.y < 0f ? "backward" : string.Empty;
        string side = v.x > 0f ? "right" : v.x < 0f ? "left" : string.Empty;
        return forward.Length > 0 && side.Length > 0 ? $"{forward} and {side}" : forward + side;
    }
}

/// <summary>The game's input actions.</summary>
public sealed class GameControls
{
    public sealed class GameplayActions
    {
        public readonly InputAction Jump = new InputAction("Jump");
    }

    public readonly GameplayActions Gameplay = new GameplayActions();
}

/// <summary>Reads the player's controls into its movement.</summary>
public class PlayerInput : NetworkBehaviour
{
    public static GameControls Controls { get; } = new GameControls();

    public PlayerInfo playerInfo;
    // The movement stick as the player holds it.
    public Vector2 stick;
    private bool isHoldingWalk;

    public bool IsHoldingWalk
    {
        get => isHoldingWalk;
        set
        {
            if (isHoldingWalk == value) return;
            isHoldingWalk = value;
            GameScreen.Print(value ? "You walk." : "You run.");
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        playerInfo.Movement.rawMoveVector2d = stick;
        float length = (float)Math.Sqrt(stick.x * stick.x + stick.y * stick.y);
        playerInfo.Movement.moveVector2d = length > 1f ? stick * (1f / length) : stick;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartWalk() => IsHoldingWalk = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndWalk() => IsHoldingWalk = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Jump() => playerInfo.Movement.TryTriggerJump();
}

/// <summary>What items and traps hit.</summary>
public class Hittable : MonoBehaviour
{
    public enum FrozenStateKind
    {
        Unfrozen,
        Frozen,
    }

    private const float FROZEN_SECONDS = 4f;
    private float frozenUntil;

    public FrozenStateKind FrozenState { get; private set; }

    public void HitWithItem(ItemType itemType, ItemUseId itemUseId, Vector3 hitPoint, Vector3 direction, Vector3 localHitPoint,
        float distance, PlayerInfo hitter, bool applyTransformAdjustments, bool applyStatusEffect, bool anySlotIsBeingUsed,
        double predictedTime, int seed)
    {
        if (itemType == ItemType.IceSolidifier || itemType == ItemType.FreezeBomb)
        {
            FrozenState = FrozenStateKind.Frozen;
            frozenUntil = Time.unscaledTime + FROZEN_SECONDS;
            GameScreen.Print($"{name} is frozen in a block of ice.");
            return;
        }
        GameScreen.Print($"{name} is hit by {itemType}.");
    }

    private void Update()
    {
        if (FrozenState == FrozenStateKind.Frozen && Time.unscaledTime >= frozenUntil)
        {
            FrozenState = FrozenStateKind.Unfrozen;
            GameScreen.Print($"The ice around {name} melts.");
        }
    }
}

/// <summary>A networked body that can be teleported.</summary>
public class Entity : MonoBehaviour
{
    public Rigidbody Rigidbody => GetComponent<Rigidbody>();

    public void InformWillTeleport() { }

    public void InformTeleported() => GameScreen.Print($"The {name.ToLowerInvariant()} is moved to {transform.position}.");
}

public class GolfBall : MonoBehaviour
{
    public Vector3 ServerLastStrokePosition;

    public Entity AsEntity => GetComponent<Entity>();
}

/// <summary>The third-person camera around the player.</summary>
public class OrbitCameraModule : MonoBehaviour
{
    public float yaw, pitch;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Rotate(Vector2 axis)
    {
        yaw += axis.x;
        pitch = Mathf.Clamp(pitch + axis.y, -80f, 80f);
        GameScreen.Print($"Camera turns {(axis.x >= 0f ? "right" : "left")} and {(axis.y >= 0f ? "up" : "down")}: yaw {yaw:0}°, pitch {pitch:0}°.");
    }
}

/// <summary>The first-person camera (while aiming some items).</summary>
public class FirstPersonCameraModule : MonoBehaviour
{
    public float yaw, pitch;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Rotate(Vector2 axis)
    {
        yaw += axis.x;
        pitch = Mathf.Clamp(pitch + axis.y, -80f, 80f);
        GameScreen.Print($"First-person view turns {(axis.x >= 0f ? "right" : "left")} and {(axis.y >= 0f ? "up" : "down")}: yaw {yaw:0}°, pitch {pitch:0}°.");
    }
}
