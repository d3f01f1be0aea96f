/*
 * Tests the LeviathanAxe content the base plugin builds and the module it hosts, including what
 * happens when that content or the module goes wrong. The tests run on the shared World base
 * (Host, ConfigFolder, Run), read Host before checking anything, and wrap that read in Capture
 * wherever they assert on the start-up log. Capture collects Console output, Owners lists the
 * Harmony owner ids under ModulePrefix, and ModuleParts lists the module's components on the
 * player. MeshResource swaps the embedded mesh JSON for a test string, and FailingModule is a
 * module whose Start always throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using HotReload;
using LeviathanAxe.Content;
using LeviathanAxe.Example;
using LeviathanAxe.Freeze;
using LeviathanAxe.Throwing;
using UnityEngine;
using Xunit;

namespace LeviathanAxe.Tests
{
    // Jobs 2 and 3: the content the base plugin creates, the module it hosts, and their error paths.
    public class ContentTests : World
    {
        /// <summary>
        /// Module patches are owned by this prefix plus a generation number: the module started
        /// with the host is "1", and the FailingModule attached later is "2".
        /// </summary>
        private const string ModulePrefix = "cybetec.LeviathanAxe.module.";

        [Fact]
        public void TheFrozenEffectTheItemItsThrownAxeAndItsRecipeAreCreated()
        {
            _ = Host;
            StatusEffect frozen = ObjectDB.instance.GetStatusEffect(FrozenEffect.Hash);
            // Comparing tuples checks several fields in one assert, and a failure shows both
            // tuples whole.
            Assert.Equal((4f, "frost_icon"), (frozen.m_ttl, frozen.m_icon.name));

            GameObject item = ZNetScene.instance.GetPrefab("LeviathanAxe");
            ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal((70f, 55f, 35f, 3, 4, 200f), (shared.m_damages.m_slash, shared.m_damages.m_chop, shared.m_damages.m_frost,
                shared.m_toolTier, shared.m_maxQuality, shared.m_maxDurability));
            // Find walks direct children by name ("attach", then "Model"), so a missing child
            // surfaces as a NullReferenceException on GetComponent rather than as an assert
            // failure.
            Renderer model = item.transform.Find("attach/Model").GetComponent<Renderer>();
            Assert.Equal("leviathanaxe", model.GetComponent<MeshFilter>().sharedMesh.name);
            Assert.Equal("leviathan_albedo", model.sharedMaterial.GetTexture("_MainTex").name);
            Assert.Equal(("LeviathanAxeIcon", 128), (shared.m_icons[0].name, shared.m_icons[0].texture.width));

            GameObject thrown = ThrownAxePrefab.Prefab;
            Assert.Equal((Attack.AttackType.Projectile, 40f), (shared.m_secondaryAttack.m_attackType, shared.m_secondaryAttack.m_projectileVel));
            // Same checks object identity: the secondary attack must fire this very prefab, not a
            // copy of it.
            Assert.Same(thrown, shared.m_secondaryAttack.m_attackProjectile);
            ThrownAxeRelay relay = thrown.GetComponent<ThrownAxeRelay>();
            Assert.Equal("pivot", relay.m_pivot.name);
            Assert.Equal("leviathanaxe", relay.m_model.GetComponent<MeshFilter>().sharedMesh.name);
            Assert.True(relay.m_trail != null && relay.m_sparks != null && relay.m_light != null);

            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_LeviathanAxe");
            Assert.Equal(("forge", 3, 5), (recipe.m_craftingStation.name, recipe.m_minStationLevel, recipe.m_resources.Length));
            // The player's right-hand item must share this SharedData instance, not an equal copy.
            Assert.Same(Host.Player.RightItem.m_shared, shared);
        }

        [Theory]
        [InlineData("AxeGold", "the Leviathan was not created")]
        [InlineData("AxeGold_FrostFire", "the Leviathan keeps the gold axe's look")]
        [InlineData("SpearBronze", "the Leviathan cannot be thrown")]
        [InlineData("forge", "the Leviathan cannot be crafted")]
        public void AMissingGamePrefabIsReportedAndWhatNeedsItIsSkipped(string missing, string report)
        {
            string log = Capture(() =>
            {
                // Ready is set to false by reflection before the new Host is built, so the content
                // build this theory observes runs under the removal hook below.
                typeof(ContentFactory).GetProperty("Ready").SetValue(null, false);
                // The hook takes the prefab out of both ZNetScene's prefabs and ObjectDB's items
                // before destroying it, so neither lookup can find it.
                new Host(ConfigFolder, () =>
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(missing);
                    ZNetScene.instance.m_prefabs.Remove(prefab);
                    ObjectDB.instance.m_items.Remove(prefab);
                    UnityEngine.Object.DestroyImmediate(prefab);
                });
            });
            Assert.Contains(report, log);
            Assert.Contains("module LeviathanAxe.Module started", log);
            GameObject item = ZNetScene.instance.GetPrefab("LeviathanAxe");
            // Only a missing AxeGold keeps the item from being made; every other case expects the
            // item with just the one dependent feature gone. For example, missing "forge" still
            // gives the leviathanaxe mesh and the thrown projectile, but no Recipe_LeviathanAxe.
            Assert.Equal(missing == "AxeGold", item == null);
            if (item == null) return;
            ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(missing != "AxeGold_FrostFire", item.transform.Find("attach/Model").GetComponent<MeshFilter>().sharedMesh.name == "leviathanaxe");
            Assert.Equal(missing != "SpearBronze", shared.m_secondaryAttack.m_attackProjectile == ThrownAxePrefab.Prefab);
            Assert.Equal(missing != "forge", ObjectDB.instance.m_recipes.Exists(r => r.name == "Recipe_LeviathanAxe"));
        }

        [Theory]
        [InlineData("[0,0,0,1]", "[0,0,0]", "is malformed")]
        [InlineData("[0,0,0]", "[0,0,1]", "has a triangle out of its vertices")]
        public void AMalformedMeshFileLeavesTheGoldAxeModel(string positions, string triangles, string report)
        {
            // Patching under an id of its own lets UnpatchAll(harmony.Id) remove only this prefix
            // and leave the module's patches alone.
            var harmony = new Harmony("tests.mesh");
            harmony.CreateClassProcessor(typeof(MeshResource)).Patch();
            // The first case gives four position numbers, which is not whole vertices; the second
            // gives one vertex (three numbers), so triangle index 1 points past it.
            MeshResource.Json = $"{{\"positions\":{positions},\"normals\":[0,0,1],\"uvs\":[0,0],\"triangles\":{triangles}," +
                "\"edgeBase\":[0,0,0],\"edgeTip\":[0,0,1],\"edgeFront\":[0,1,0]}";
            string log;
            try
            {
                log = Capture(() => _ = Host);
            }
            finally
            {
                // Restoring inside finally keeps later tests reading the real resource even when
                // building the Host throws.
                MeshResource.Json = null;
                harmony.UnpatchAll(harmony.Id);
            }
            Assert.Contains($"\"leviathan_mesh.json\" {report}: the Leviathan keeps the gold axe's model.", log);
            Assert.Contains("Leviathan created.", log);
            // Falling back leaves the gold axe's mesh, named "AxeGold_mesh", on the item.
            Assert.Equal("AxeGold_mesh", ZNetScene.instance.GetPrefab("LeviathanAxe").transform.Find("attach/Model").GetComponent<MeshFilter>().sharedMesh.name);
        }

        [Fact]
        public void TheModuleStartsWithItsPatchesUnderItsGenerationAndQuitTakesThemAndItsComponentsOff()
        {
            string log = Capture(() => _ = Host);
            Assert.Contains("module LeviathanAxe.Module started", log);
            Assert.Equal(new[] { ModulePrefix + "1" }, Owners());
            Assert.Equal(new[] { "AxeLook", "AxeKeeper", "CatchReach", "ThrowSwing" }, ModuleParts());
            // After quit, both the module's patch owners and its player components must be gone.
            Run("quit");
            Assert.Empty(Owners());
            Assert.Empty(ModuleParts());
        }

        [Fact]
        public void AModuleWhoseStartThrowsIsUnrolledAndNotKept()
        {
            _ = Host;
            var module = new FailingModule();
            string log = Capture(() =>
            {
                ModuleBridge.Attach(module);
                // Advancing a frame is what starts the attached module, so this happens inside
                // Capture.
                Host.Frames(0.1f);
            });
            // Its patches were on during its Start and are off now; the running module keeps its own.
            Assert.Contains(ModulePrefix + "2", module.OwnersAtStart);
            Assert.Equal(new[] { ModulePrefix + "1" }, Owners());
            // Start threw, so the module is never updated, and Stop runs once to unroll it.
            Assert.Equal((0, 1), (module.Updates, module.Stops));
            Assert.Contains("cannot start: System.InvalidOperationException: start fails", log);
            Assert.Contains("failed to load: InvalidOperationException: start fails", log);
        }

        /// <summary>
        /// Matches components by the name of their assembly, so only types from LeviathanAxe.Module
        /// count; the order is that of GetComponents.
        /// </summary>
        private string[] ModuleParts() => Host.Player.GetComponents<MonoBehaviour>()
            .Where(c => c.GetType().Assembly.GetName().Name == "LeviathanAxe.Module").Select(c => c.GetType().Name).ToArray();

        /// <summary>
        /// Gathers owners from every patched method and keeps one entry per owner id with the
        /// module prefix.
        /// </summary>
        private static string[] Owners() => Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners)
            .Where(o => o.StartsWith(ModulePrefix)).Distinct().ToArray();

        private static string Capture(Action action)
        {
            // The previous writer is restored in finally, so an exception from action leaves
            // Console untouched and propagates without returning the log.
            TextWriter previous = System.Console.Out;
            var writer = new StringWriter();
            System.Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(previous);
            }
            return writer.ToString();
        }

        private sealed class FailingModule : IModule
        {
            internal string[] OwnersAtStart;
            internal int Updates;
            internal int Stops;

            public void Start(ModuleContext context)
            {
                // Taken while the module's own patches are on, which is why it holds ModulePrefix
                // + "2".
                OwnersAtStart = Owners();
                throw new InvalidOperationException("start fails");
            }

            public void Update() => Updates++;

            public void Stop() => Stops++;
        }

        // Hands back Json for the embedded mesh while it is set. Being a patch class of this
        // assembly, it is also what a module from this assembly (FailingModule) gets patched with.
        [HarmonyPatch]
        private static class MeshResource
        {
            internal static string Json;

            /// <summary>
            /// The target is resolved from its type and method name as a string.
            /// </summary>
            private static MethodBase TargetMethod() => AccessTools.Method("LeviathanAxe.Content.LeviathanModel:ReadResource");

            /// <summary>
            /// Returning false skips the original method and hands back __result instead; returning
            /// true lets the original run for any other name, or when Json is null.
            /// </summary>
            private static bool Prefix(string name, ref byte[] __result)
            {
                if (Json == null || name != "leviathan_mesh.json") return true;
                __result = Encoding.UTF8.GetBytes(Json);
                return false;
            }
        }
    }
}
