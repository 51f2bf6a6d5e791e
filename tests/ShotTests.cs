/*
 * Fires this launcher and the vanilla one through Host and checks what a shot leaves. A smooth
 * chain mesh replaces the original renderer, falling back to repeated sections and then to a
 * stretched original mesh. The shot plays an activation shake and chime. Two cosmetic explosion
 * objects appear at the anchor through ShackleChain's impact call and clear after enough frames.
 * Impacts appear only from the owner, with the Impact setting and gamefeel on. Feedback comes only
 * from local shots of this launcher, and each kind can be switched off.
 */
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ShackleCannon.Tests;

public class ShotTests
{
    private static readonly Vector3 Anchor = new(100f, 1f, 0f);
    /// <summary>
    /// The exact shake a successful shot adds; Contains matches all three values together.
    /// </summary>
    private static (float, float, float) Activation => (0.25f, 0.22f, 18f);
    private static bool Chime => Object.FindObjectsOfType<AudioSource>().Any(a => a.name == "ShackleActivationAudio" && a.isPlaying);
    private static GameObject[] Explosions => Object.FindObjectsOfType<GameObject>().Where(g => g.name.StartsWith("ShackleCosmetic_")).ToArray();

    [Fact]
    public void Shot_BuildsSmoothChain_PlaysFeedback_SendsOneStrippedImpact()
    {
        Item item = Host.Start();
        // Plugin.Builds counts chain builds, so one shot must raise it by one.
        int builds = Plugin.Builds;
        JungleVine chain = Host.Fire(item, Anchor);
        Assert.Equal(builds + 1, Plugin.Builds);
        Assert.False(chain.transform.Find("Mesh").GetComponent<MeshRenderer>().enabled);
        Vector3[] vertices = chain.transform.Find("ShackleCannon_SmoothVisual").GetComponent<MeshFilter>().sharedMesh.vertices;
        // The smooth mesh has 24 vertices. Its first and last lie within 0.13 of the shooter's
        // Center and of the anchor, so the mesh spans the whole shot.
        Assert.Equal(3 * 8, vertices.Length);
        Assert.True(Vector3.Distance(vertices[0], Character.localCharacter.Center) < 0.13f);
        Assert.True(Vector3.Distance(vertices[^1], Anchor) < 0.13f);
        Assert.Contains(Activation, GamefeelHandler.instance.shakes);
        Assert.True(Chime);

        // Exactly two cosmetic clones exist, both at the anchor, and no AOE object is created
        // alongside them.
        Assert.Equal(new[] { "ShackleCosmetic_Explosion(Clone)", "ShackleCosmetic_ExplosionOrb(Clone)" }, Explosions.Select(g => g.name).OrderBy(n => n));
        Assert.All(Explosions, g => Assert.Equal(Anchor, g.transform.position));
        Assert.Empty(Object.FindObjectsOfType<AOE>());
        // A second SendImpact on the same chain adds nothing, and after 501 frames both explosions
        // are gone.
        chain.GetComponent<ShackleChain>().SendImpact(Anchor);
        Assert.Equal(2, Explosions.Length);
        for (int frame = 0; frame < 501; frame++) Engine.Step();
        Assert.Empty(Explosions);
    }

    [Fact]
    public void Impact_NeedsTheOwnerTheSettingAndGamefeel()
    {
        Host.Start();
        // Fresh makes a new networked chain for each case, so an impact already sent by one chain
        // does not decide the next case.
        ShackleChain Fresh() => PhotonNetwork.Instantiate("ShackleChain", Vector3.zero, Quaternion.identity).GetComponent<ShackleChain>();
        // The first three impacts add nothing: one arrives from a Player other than the owner, one
        // is sent with Impact off, and one with gamefeel OFF. Only the fourth, with everything on,
        // spawns the two explosions.
        Fresh().ShackleImpactV1(Anchor, new PhotonMessageInfo { Sender = new Player() });
        Plugin.Impact.Value = false;
        Fresh().SendImpact(Anchor);
        Plugin.Impact.Value = true;
        GamefeelHandler.instance.setting.Value = Zorro.Settings.OffOnMode.OFF;
        Fresh().SendImpact(Anchor);
        Assert.Empty(Explosions);
        GamefeelHandler.instance.setting.Value = Zorro.Settings.OffOnMode.ON;
        Fresh().SendImpact(Anchor);
        Assert.Equal(2, Explosions.Length);
    }

    [Fact]
    public void LongChainVisual_FallsBackToRepeatedSections_ThenToThickness()
    {
        Item item = Host.Start();
        MeshRenderer original = item.GetComponent<VineShooter>().vinePrefab.GetComponentsInChildren<MeshRenderer>(true)[0];
        // A NaN in the source mesh's first vertex stops the smooth visual from being built. The
        // chain falls back to a repeated visual with three sections and still hides the original
        // Mesh renderer.
        original.GetComponent<MeshFilter>().sharedMesh.vertices[0] = new(float.NaN, 0f, 0f);
        JungleVine repeated = Host.Fire(item, Anchor);
        Assert.Null(repeated.transform.Find("ShackleCannon_SmoothVisual"));
        Assert.Equal(3, repeated.transform.Find("ShackleCannon_RepeatedVisual").childCount);
        Assert.False(repeated.transform.Find("Mesh").GetComponent<MeshRenderer>().enabled);

        // With a shader that lists no properties, the repeated visual is given up too. The
        // original Mesh stays enabled and is stretched along z only: 0.1706 × 100 / 40 = 0.4265
        // for this 100-unit shot.
        original.sharedMaterial.shader = new Shader("W/Other");
        Transform mesh = Host.Fire(item, Anchor).transform.Find("Mesh");
        Assert.Equal((1f, 1f), (mesh.localScale.x, mesh.localScale.y));
        Assert.Equal(0.1706f * 100f / 40f, mesh.localScale.z, 4);
        Assert.True(mesh.GetComponent<MeshRenderer>().enabled);
    }

    [Fact]
    public void Feedback_OnlyForLocalShotsOfThisLauncher_AndSwitchable()
    {
        Item item = Host.Start();
        // A vanilla shot still builds its chain, and a 3000-unit shot beyond the launcher's reach
        // returns null. Neither adds the shake, the chime or any explosion.
        Assert.NotNull(Host.Fire(Host.Vanilla, new(50f, 1f, 0f)));
        Assert.Null(Host.Fire(item, new(3000f, 1f, 0f)));
        Assert.DoesNotContain(Activation, GamefeelHandler.instance.shakes);
        Assert.False(Chime);
        Assert.Empty(Explosions);

        Plugin.Shake.Value = false;
        Host.Fire(item, Anchor);
        Assert.DoesNotContain(Activation, GamefeelHandler.instance.shakes);
        Assert.True(Chime);
        // The 51 steps run before the next shot, whose chime is then checked with Sound off.
        for (int frame = 0; frame < 51; frame++) Engine.Step();
        Plugin.Shake.Value = true;
        Plugin.Sound.Value = false;
        Host.Fire(item, Anchor);
        Assert.Contains(Activation, GamefeelHandler.instance.shakes);
        Assert.False(Chime);
    }
}
