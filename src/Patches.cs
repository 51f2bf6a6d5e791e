/*
 * Adds a cloned chain launcher item to the game and changes vine behaviour through Harmony
 * patches. Plugin.Awake binds the configuration and checks the game assembly's module version ID,
 * then installs the patches and starts a coroutine that waits for the item database before
 * registering the clone and its networked chain prefab. The targeting, climbing-speed and stamina
 * helpers change values only when the shooter has ShackleItem or the climbed vine has
 * ShackleChain. A thread-static shot context links the shot prefix, the vine-build postfix and the
 * shot postfix, so feedback runs only for chains built by a local shackle shot.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using PEAKLib.Core;
using PEAKLib.Items;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ShackleCannon;

/// <summary>
/// Patches holds the helpers and patch methods. Install binds them to the game methods. Angle and
/// Range substitute constants inside WillAttach only for shackle items. With angles enabled, Angle
/// keeps only the sign: -45 becomes -2 and 30 becomes 2. Speed multiplies the climb speed only
/// while on a shackle chain. StaminaCost parses as (on chain &amp;&amp; FreeStamina) || Spend. On a
/// shackle chain with the option on, it returns true without calling UseStamina. In every other
/// case the vanilla cost is charged.
/// </summary>
internal static class Patches { [ThreadStatic] private static ShotContext activeShot; private static HarmonyMethod H(Type type, string name) => new(AccessTools.Method(type, name)); private static HarmonyMethod H(string name) => H(typeof(Patches), name); internal static void Install(Harmony h) { h.Patch(original: AccessTools.Method(typeof(VineShooter), "WillAttach"), transpiler: H("Targeting")); h.Patch(original: AccessTools.Method(typeof(JungleVine), "ForceBuildVine_RPC"), postfix: H("Built")); h.Patch(original: AccessTools.Method(typeof(JungleVine), "GetPosition"), prefix: H(typeof(ChainEndpoints), "PositionPrefix")); h.Patch(original: AccessTools.Method(typeof(CharacterVineClimbing), "FixedUpdate"), transpiler: H("Fixed")); h.Patch(original: AccessTools.Method(typeof(CharacterVineClimbing), "GrabVineRpc"), transpiler: H(typeof(ChainEndpoints), "GrabTranspiler")); h.Patch(original: AccessTools.Method(typeof(CharacterVineClimbing), "Update"), transpiler: H("Stamina")); h.Patch(original: AccessTools.Method(typeof(VineShooter), "OnPrimaryFinishedCast"), prefix: H("BeforeShot"), postfix: H("AfterShot"), finalizer: H("ShotFinally")); } internal static bool ClimbsShackleChain(Character c) => c != null && c.data.isVineClimbing && c.data.heldVine != null && c.data.heldVine.GetComponent<ShackleChain>() != null; private static float Angle(float original, VineShooter item) => item.GetComponent<ShackleItem>() != null && Plugin.Angles.Value ? (original < 0 ? -2f : 2f) : original; private static float Range(float original, VineShooter item) => item.GetComponent<ShackleItem>() != null ? ConfigPolicy.Range(Plugin.Range.Value) : original; private static float Speed(float original, CharacterVineClimbing climbing) => ClimbsShackleChain((Character)CharacterField.GetValue(climbing)) ? original * ConfigPolicy.Speed(Plugin.Speed.Value) : original; private static bool StaminaCost(Character c, float amount, bool bonus, bool ignoreAscents) => ClimbsShackleChain(c) && Plugin.FreeStamina.Value || Spend(c, amount, bonus, ignoreAscents); internal static IEnumerable<CodeInstruction> Targeting(IEnumerable<CodeInstruction> input) => ScopedRewrite.Target(input, AccessTools.Method(typeof(Patches), "Range"), AccessTools.Method(typeof(Patches), "Angle")); internal static IEnumerable<CodeInstruction> Fixed(IEnumerable<CodeInstruction> input) => ScopedRewrite.Speed(ChainEndpoints.FixedTranspiler(input), AccessTools.Method(typeof(Patches), "Speed")); internal static IEnumerable<CodeInstruction> Stamina(IEnumerable<CodeInstruction> input) => ScopedRewrite.Stamina(input, AccessTools.Method(typeof(Patches), "StaminaCost"));
    /// <summary>
    /// Runs after every vine build, including other players' vines and ordinary launchers, but
    /// returns at once if the vine has no ShackleChain. The chain and impact point are recorded
    /// only when a shackle shot is in progress on this thread and this client owns the vine's
    /// PhotonView. That keeps remote builds from triggering local feedback.
    /// </summary>
    private static void Built(JungleVine __instance, Vector3 from, Vector3 to, Vector3 mid) { if (__instance.GetComponent<ShackleChain>() == null) return; Plugin.Builds++; if (activeShot != null && activeShot.IsShackle && __instance.photonView.IsMine) { activeShot.Chain = __instance.GetComponent<ShackleChain>(); activeShot.Impact = to; }
        // Register must yield a path, and null is turned into an exception. The smooth visual is
        // tried first, then the repeated one. If both decline, the "Mesh" child's x and y scale
        // are set to 1 while its z is kept. Any failure is only logged, so the vine's colliders
        // and climbing stay as the game built them.
        try { ChainPath path = ChainEndpoints.Register(__instance) ?? throw new InvalidOperationException("Expected 50 vanilla collider points."); if (!SmoothChainVisual.TryBuild(__instance, from, mid, to) && !RepeatedChainVisual.TryBuild(__instance, path)) { Transform mesh = __instance.transform.Find("Mesh"); if (mesh != null) { Vector3 scale = mesh.localScale; mesh.localScale = new(1f, 1f, scale.z); } } }
        catch (Exception e) { Plugin.ReportVisual($"Chain visual failed; vanilla physics retained: {e}", true); } }
    /// <summary>
    /// Parent makes these contexts a stack. A shot that starts while another is active restores the
    /// outer context when it ends, instead of clearing it.
    /// </summary>
    internal sealed class ShotContext { internal ShotContext Parent; internal bool IsShackle; internal ShackleChain Chain; internal Vector3 Impact; }
    /// <summary>
    /// Pushes a new context for every shot, shackle or not, so Built can tell whether the enclosing
    /// shot came from a shackle item.
    /// </summary>
    private static void BeforeShot(VineShooter __instance, out ShotContext __state) { __state = new() { Parent = activeShot, IsShackle = __instance.GetComponent<ShackleItem>() != null }; activeShot = __state; }
    /// <summary>
    /// Chain is set only if Built ran for an owned shackle vine during this shot. Missed or remote
    /// shots therefore return here without feedback.
    /// </summary>
    private static void AfterShot(ShotContext __state) { if (__state.Chain == null) return;
        // Feedback and the impact message are in separate try blocks, so a failure in one still
        // lets the other run.
        try { Feedback.Play(); }
        catch (Exception e) { Plugin.ReportVisual($"Shot feedback failed: {e}", true); }
        try { __state.Chain.SendImpact(__state.Impact); }
        catch (Exception e) { Plugin.ReportVisual($"Impact notification failed: {e}", true); } }
    /// <summary>
    /// The finalizer pops the context even when the shot method throws, so a stale context cannot
    /// leak into later builds. It returns the exception unchanged, so the exception still
    /// propagates. A null state means the prefix never ran, and activeShot is then left as it was.
    /// </summary>
    private static Exception ShotFinally(Exception __exception, ShotContext __state) { if (__state != null) activeShot = __state.Parent; return __exception; }
    /// <summary>
    /// Spend is an open-instance delegate to Character.UseStamina, so StaminaCost can call it with
    /// the character as its first argument. CharacterField lets Speed read the climbing component's
    /// character. The Plugin's config entries are static, so patch code can read them without an
    /// instance. Builds counts every shackle vine built.
    /// </summary>
    private static readonly Func<Character, float, bool, bool, bool> Spend = (Func<Character, float, bool, bool, bool>)Delegate.CreateDelegate(typeof(Func<Character, float, bool, bool, bool>), AccessTools.Method(typeof(Character), "UseStamina")); private static readonly FieldInfo CharacterField = AccessTools.Field(typeof(CharacterVineClimbing), "character"); } [BepInPlugin(Id, "Shackle Cannon", "0.1.2")] [BepInDependency("com.github.PEAKModding.PEAKLib.Core", "1.7.2")] [BepInDependency("com.github.PEAKModding.PEAKLib.Items", "1.6.2")] [BepInDependency("IxriVik.ExtendedChainLauncher", BepInDependency.DependencyFlags.SoftDependency)] public sealed class Plugin : BaseUnityPlugin { public const string Id = "IxriVik.ShackleCannon"; internal static Plugin Instance; internal static ConfigEntry<float> Range, Speed, ActivationMultiplier; internal static ConfigEntry<bool> Angles, FreeStamina, Shake, Sound, ChargeShake, ChargeSound, Impact; private ConfigEntry<KeyboardShortcut> testSpawnKey; private Item registeredItem; private Harmony harmony; private bool registered; private GameObject templates; internal static int Builds; private void Awake() { Instance = this;
        // The other launcher mod is only a soft dependency, so both can load together. Only a
        // warning is logged here, and nothing is disabled.
        if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("IxriVik.ExtendedChainLauncher")) Logger.LogWarning("ExtendedChainLauncher is also installed. Its global patches may conflict with Shackle Cannon and change the ordinary launcher. Disable it for the supported configuration.");
        // Values are clamped to 100–10000 by the config system. ConfigPolicy.Range is applied
        // again wherever the value is used.
        Range = Config.Bind("General", "MaxRange", 2000f, new ConfigDescription("Maximum targeting range in world units.", new AcceptableValueRange<float>(100, 10000)));
        Angles = Config.Bind("General", "RemoveAngleLimit", true, "Allow all aiming angles; vanilla grounding and surface checks remain.");
        FreeStamina = Config.Bind("Climbing", "InfiniteStaminaOnShackle", true, "Prevent ongoing stamina drain only on Shackle chains. Does not refill stamina; initial grab cost remains.");
        Speed = Config.Bind("Climbing", "ClimbSpeedMultiplier", 2f, new ConfigDescription("Shackle climbing speed. Set 1 for vanilla speed. Does not affect sliding.", new AcceptableValueRange<float>(1, 4)));
        Shake = Config.Bind("Feedback", "CameraShake", true, "Brief local shake after successful placement; respects game photosensitivity setting.");
        Sound = Config.Bind("Feedback", "ActivationSound", true, "Short original local activation chime after successful placement.");
        // This is read only once, in Register, when the activation time is copied onto the item.
        // Later edits take effect only after a restart.
        ActivationMultiplier = Config.Bind("General", "ActivationTimeMultiplier", 2f, new ConfigDescription("Activation duration relative to vanilla. Restart after changes.", new AcceptableValueRange<float>(1, 5)));
        ChargeShake = Config.Bind("Feedback", "ChargeShake", true, "Ramping shake during activation. CameraShake is the master shake switch.");
        ChargeSound = Config.Bind("Feedback", "ChargeSound", true, "Looping charge rumble during activation; stops on release or cancellation.");
        Impact = Config.Bind("Feedback", "ImpactExplosion", true, "Cosmetic dynamite effect at the anchor. No damage, knockback or terrain effects; no replay for late joiners.");
        // If the game assembly's module version ID does not match, an exception is thrown before
        // any patch or coroutine is started. If a later step fails, UnpatchSelf removes any
        // patches already applied, so the game never runs half-patched.
        testSpawnKey = Config.Bind("Testing", "SpawnKey", KeyboardShortcut.Empty, "Optional host-only test spawn shortcut, e.g. F8. Unbound by default; restart after editing config."); try { var game = typeof(VineShooter).Assembly; if (game.ManifestModule.ModuleVersionId != new Guid("e9a4fa24-a068-4abd-8c8d-66c4b2b65471")) throw new NotSupportedException("Unsupported PEAK Assembly-CSharp build. No item or patches installed. Send the updated Managed assemblies."); ChainEndpoints.Configure(game); harmony = new(Id); Patches.Install(harmony); StartCoroutine(RegisterWhenReady()); Logger.LogInfo("Shackle Cannon patches ready. All players require this mod and PEAKLib; match configuration across clients."); } catch (Exception e) { harmony?.UnpatchSelf(); Logger.LogError(e); } }
        private IEnumerator RegisterWhenReady()
        {
            // ItemDatabaseLoaded is a static field of PEAKLib's registrar, reached by reflection
            // because it is not public. A null lookup means the hook is gone.
            FieldInfo ready = AccessTools.Field(
                typeof(ItemContent).Assembly.GetType("PEAKLib.Items.ItemRegistrar"),
                "ItemDatabaseLoaded");

            if (ready == null)
            {
                Logger.LogError("PEAKLib registration hook changed; item registration aborted.");
                yield break;
            }

            // Waits each frame until both the database and the localization table exist. Otherwise
            // the item name and database lookups would fail.
            while (ready.GetValue(null) == null || LocalizedText.mainTable == null)
                yield return null;

            // One extra frame lets other listeners finish with the freshly loaded database before
            // this item is added.
            yield return null;

            try
            {
                Register((ItemDatabase)ready.GetValue(null));
            }
            catch (Exception exception)
            {
                Logger.LogError("Shackle registration failed; restart after reporting this log. " + exception);
            }
        }

        /// <summary>
        /// Requires exactly one launcher whose vine prefab has a mesh named "Chain.001", and throws
        /// on zero or several matches. Clones are created under an inactive, persistent root, so
        /// they stay inactive as templates and survive scene loads. UIData is copied field by field
        /// into a new object, so renaming it does not rename the vanilla launcher. The chain prefab
        /// is cloned and swapped into the shooter, so vanilla vines never get ShackleChain. A
        /// ushort is taken from the MD5 hash of the ID and item name, and an existing entry with
        /// that key aborts registration before anything is registered.
        /// </summary>
        private void Register(ItemDatabase db){if(registered)return;Item[] vines=db.itemLookup.Values.Where(i=>i!=null&&i.GetComponent<VineShooter>()!=null&&i.GetComponent<VineShooter>().vinePrefab!=null&&i.GetComponent<VineShooter>().vinePrefab.GetComponentsInChildren<MeshFilter>(true).Any(f=>f.sharedMesh!=null&&f.sharedMesh.name=="Chain.001")).Distinct().ToArray();if(vines.Length!=1)throw new InvalidOperationException("Expected one vanilla chain launcher; found "+vines.Length);templates=new GameObject("ShackleCannon_InactiveTemplates");templates.SetActive(false);DontDestroyOnLoad(templates);Item source=vines[0];GameObject item=Instantiate(source.gameObject,templates.transform);item.name="ShackleCannon";item.AddComponent<ShackleItem>();item.AddComponent<ChargeFeedback>();Item product=item.GetComponent<Item>();var ui=new Item.ItemUIData();foreach(var field in typeof(Item.ItemUIData).GetFields(BindingFlags.Public|BindingFlags.Instance))field.SetValue(ui,field.GetValue(source.UIData));product.UIData=ui;ui.itemName="Shackle Cannon";product.usingTimePrimary=FeedbackPolicy.ActivationSeconds(source.usingTimePrimary,ActivationMultiplier.Value);Logger.LogInfo($"Activation duration: vanilla={source.usingTimePrimary:F2}s; Shackle={product.usingTimePrimary:F2}s.");product.itemTags|=Item.ItemTags.Backpackable;VineShooter shooter=item.GetComponent<VineShooter>();shooter.maxLength=ConfigPolicy.Range(Range.Value);GameObject chain=Instantiate(shooter.vinePrefab,templates.transform);chain.name="ShackleChain";chain.AddComponent<ShackleChain>();shooter.vinePrefab=chain;Palette.Paint(item,false);Palette.Paint(chain,true);LootData profile=item.GetComponent<LootData>()??item.AddComponent<LootData>();profile.Rarity=Rarity.Mythic;profile.spawnLocations=SpawnPool.CampfireGifts_ItemOnly|SpawnPool.CampfireRewards;profile.rarityOverrides=new();profile.banInSolo=false;profile.excludeBasedOnCustomRunSetting=false;profile.excludeFromCustomRunSelection=false;profile.useOtherItemForSpawningValidity=null;using(var md5=System.Security.Cryptography.MD5.Create()){ushort id=BitConverter.ToUInt16(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Id+Id+":"+item.name)),0);if(db.itemLookup.ContainsKey(id))throw new InvalidOperationException("Shackle item ID collision at "+id+". Report installed mods; no network prefab was registered.");}
 // Registering the chain clone as a network prefab lets Photon spawn it on every client that has
 // the mod.
 ModDefinition mod=ModDefinition.GetOrCreate(Info);NetworkPrefabManager.RegisterNetworkPrefab(mod,chain);
 // The registered flag is set before the impact effect is prepared, so a failure there leaves the
 // item usable and only logs a warning.
 new ItemContent(product).Register(mod);LootData.PopulateLootData();registeredItem=product;registered=true;try{ImpactEffect.Prepare(db,templates.transform);}catch(Exception e){Logger.LogWarning("Impact effect unavailable; chain mechanics unaffected. "+e);}Logger.LogInfo($"Registered Shackle Cannon ID={product.itemID}, prefab={item.name}; chain={chain.name}; pools={profile.spawnLocations}; vanilla source={source.name}. Test natural campfire rewards separately.");}
        /// <summary>
        /// This is a host-only test spawn. It requires a bound, pressed shortcut, a room with this
        /// client as master, and a living, conscious local character. The item appears 1.5 units in
        /// front of the character's centre.
        /// </summary>
        private void Update() { if (!registered || registeredItem == null || testSpawnKey.Value.MainKey == KeyCode.None || !testSpawnKey.Value.IsDown()) return; Character c = Character.localCharacter; if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || c == null || c.data.dead || c.data.fullyPassedOut) return; try { ItemDatabase.Add(registeredItem, c.Center + c.transform.forward * 1.5f); } catch (Exception e) { Logger.LogWarning("Test spawn failed: " + e); } }
        /// <summary>
        /// Uses the instance's logger, so it relies on Awake having set Instance first.
        /// </summary>
        internal static void ReportVisual(string message, bool warning) { if (warning) Instance.Logger.LogWarning(message); else Instance.Logger.LogInfo(message); }
    } public sealed class ShackleItem : MonoBehaviour { } internal sealed class RepeatedChainVisual : MonoBehaviour { private GameObject generated; private Material ownedMaterial; private Renderer original; private bool wasEnabled; internal static bool TryBuild(Component chain, ChainPath path) { if (path.Length <= 40f) { return false; } var originalMesh = chain.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(f => f.sharedMesh != null && f.sharedMesh.name == "Chain.001"); if (originalMesh == null) { return false; } var originalRenderer = originalMesh.GetComponent<MeshRenderer>(); if (originalRenderer == null || originalRenderer.sharedMaterial == null || originalRenderer.sharedMaterial.shader.name != "W/Vine") { return false; } float thickness = originalMesh.transform.localScale.x; if (!Mathf.Approximately(thickness, 0.1706f)) { return false; } RepeatedChainVisual visual = chain.GetComponent<RepeatedChainVisual>() ?? chain.gameObject.AddComponent<RepeatedChainVisual>(); visual.Clear(); try { int count = ChainPolicy.SectionCount(path.Length, 40f); if (count > 256) throw new InvalidOperationException("Repeated mesh section cap exceeded."); visual.generated = new GameObject("ShackleCannon_RepeatedVisual"); visual.generated.transform.SetParent(chain.transform, false); visual.ownedMaterial = new Material(originalRenderer.sharedMaterial); visual.ownedMaterial.SetFloat("_Hang", 0f); visual.ownedMaterial.SetFloat("_LengthScale", 1f); for (int index = 0; index < count; index++) { Vector3 a = Vector(path.At(path.Length * index / count)), b = Vector(path.At(path.Length * (index + 1) / count)), direction = b - a; if (direction.sqrMagnitude < 0.0001f) throw new InvalidOperationException("Degenerate mesh section."); var section = new GameObject("ChainSection_" + index) { layer = originalMesh.gameObject.layer }; section.transform.SetParent(visual.generated.transform, false); section.transform.position = a; section.transform.rotation = Quaternion.LookRotation(direction, Mathf.Abs(Vector3.Dot(direction.normalized, Vector3.up)) > 0.99f ? Vector3.right : Vector3.up); section.transform.localScale = new Vector3(thickness, thickness, thickness * direction.magnitude / 40f); section.AddComponent<MeshFilter>().sharedMesh = originalMesh.sharedMesh; MeshRenderer renderer = section.AddComponent<MeshRenderer>(); renderer.sharedMaterial = visual.ownedMaterial; renderer.shadowCastingMode = originalRenderer.shadowCastingMode; renderer.receiveShadows = originalRenderer.receiveShadows; }
            // Paths of 40 units or less are declined, as are chains lacking the "Chain.001" mesh,
            // the "W/Vine" shader or a 0.1706 x-scale. The section count is capped at 256. Each
            // section spans an equal slice of the path. Its z-scale is thickness × length / 40, so
            // a 30-unit section gets about 0.128. A near-vertical direction uses Vector3.right as
            // its up hint. The original renderer is hidden only after every section is built, and
            // a failure calls Clear to remove partial sections.
            visual.original = originalRenderer; visual.wasEnabled = originalRenderer.enabled; originalRenderer.enabled = false; Plugin.ReportVisual($"Repeated chain visual built: {count} original mesh sections; path={path.Length:F1} units. Endpoint margin about 0.5 units.", false); return true; } catch (Exception e) { visual.Clear(); Plugin.ReportVisual("Repeated chain mesh failed; using thickness fallback: " + e, true); return false; } }
        /// <summary>
        /// Clear restores the original renderer's previous enabled state and destroys the generated
        /// sections and the copied material. It runs before each rebuild and on destroy, so
        /// repeated builds do not stack visuals or leak materials.
        /// </summary>
        private static Vector3 Vector(PathPoint p) => new(p.X, p.Y, p.Z); private void Clear() { if (original != null) original.enabled = wasEnabled; original = null; if (generated != null) { generated.SetActive(false); Destroy(generated); } if (ownedMaterial != null) Destroy(ownedMaterial); generated = null; ownedMaterial = null; } private void OnDestroy() => Clear(); }
