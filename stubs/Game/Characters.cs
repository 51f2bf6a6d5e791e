// Stand-in for the game's character, vine climbing, camera feel and localisation
// (Assembly-CSharp): plain vanilla behaviour, with the IL that the plugin's transpilers expect.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public sealed class Character : MonoBehaviour
{
    public static Character localCharacter;
    public CharacterData data = new();

    public Vector3 Center => transform.position + Vector3.up;

    public bool UseStamina(float amount, bool useBonusStamina, bool ignoreAscents)
    {
        if (data.stamina < amount) return false;
        data.stamina -= amount;
        return true;
    }
}

public sealed class CharacterData
{
    public bool dead, fullyPassedOut, isVineClimbing;
    public JungleVine heldVine;
    public float stamina = 1f;
}

/// <summary>
/// Climbs at climbSpeed while input is held and slides at slideSpeed, in fractions of the vine per
/// second, between the bounds 0.01 and 0.99.
/// </summary>
public sealed class CharacterVineClimbing : MonoBehaviour
{
    private Character character;
    public float percent, input, climbSpeed = 0.1f, slideSpeed = 0.3f, grabCost = 0.05f, drainPerSecond = 0.02f;
    public bool sliding;

    private void Awake() => character = GetComponent<Character>();

    [PunRPC]
    public void GrabVineRpc(JungleVine vine, float startPercent)
    {
        if (!character.UseStamina(grabCost, false, false)) return;
        character.data.heldVine = vine;
        character.data.isVineClimbing = true;
        percent = Mathf.Clamp(startPercent, 0.01f, 0.99f);
    }

    private void FixedUpdate()
    {
        if (!character.data.isVineClimbing) return;
        if (sliding) percent = Mathf.Clamp(percent - slideSpeed * Time.fixedDeltaTime, 0.01f, 0.99f);
        else percent = Mathf.Clamp(percent + input * climbSpeed * Time.fixedDeltaTime, 0.01f, 0.99f);
        character.transform.position = character.data.heldVine.GetPosition(percent);
    }

    /// <summary>Climbing costs stamina; the character lets go when it can't pay.</summary>
    private void Update()
    {
        if (!character.data.isVineClimbing || character.UseStamina(drainPerSecond * Time.deltaTime, false, false)) return;
        character.data.isVineClimbing = false;
        character.data.heldVine = null;
    }
}

public sealed class GamefeelHandler : MonoBehaviour
{
    public static GamefeelHandler instance;
    public Zorro.Settings.OffOnSetting setting = new();
    public readonly List<(float amount, float duration, float scale)> shakes = new();

    public void AddPerlinShake(float amount, float duration, float scale) => shakes.Add((amount, duration, scale));
}

public static class LocalizedText
{
    public static Dictionary<string, List<string>> mainTable;
}

namespace Zorro.Settings
{
    public enum OffOnMode { OFF, ON }

    public sealed class OffOnSetting
    {
        public OffOnMode Value = OffOnMode.ON;
    }
}
