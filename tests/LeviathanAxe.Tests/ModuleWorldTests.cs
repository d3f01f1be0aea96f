/*
 * Checks the ModuleWorld helpers a reloaded module leans on. RegisterPrefab puts a template under
 * its name in ZNetScene and destroys the one it replaces. ReleaseOthers and Release take instances
 * out of the scene, and RemoveCommand drops a console command. Destruction only shows a frame
 * later, so each test waits 0.02 s before looking.
 */
using System.Linq;
using HotReload;
using UnityEngine;
using Xunit;

namespace LeviathanAxe.Tests
{
    // Job 12: the base plugin's help for a module reloaded during play, on the example's world.
    public class ModuleWorldTests : World
    {
        public sealed class Kept : MonoBehaviour
        {
        }

        // A template under an inactive holder of its own, as a module keeps its prefabs.
        private static GameObject Template(string name, Transform holder = null)
        {
            // A fresh holder is made inactive so the template under it stays inactive too.
            if (holder == null)
            {
                holder = new GameObject("holder").transform;
                holder.gameObject.SetActive(false);
            }
            var template = new GameObject(name);
            template.transform.SetParent(holder, false);
            return template;
        }

        private static Character[] Creatures() => Character.GetAllCharacters().Where(c => !c.IsPlayer()).ToArray();

        [Fact]
        public void AReloadedModuleRegistersItsPrefabAgainReleasesOldInstancesAndDropsItsCommand()
        {
            Run("spawn creature 0 0 10", "spawn creature 4 0 10", "spawn tree 0 0 20");
            ZNetScene scene = ZNetScene.instance;
            // Two templates under one name: the reloaded one replaces the old one, which ends up
            // destroyed.
            GameObject old = Template("LeviathanAxe_module");
            ModuleWorld.RegisterPrefab(scene, old);
            GameObject reloaded = Template("LeviathanAxe_module");
            ModuleWorld.RegisterPrefab(scene, reloaded);

            Character[] creatures = Creatures();
            creatures[0].gameObject.AddComponent<Kept>();
            ZDO released = creatures[1].GetComponent<ZNetView>().GetZDO();
            // Both creatures come from one prefab. The one carrying Kept stays, so only the other
            // is released; the tree, of another prefab, is left.
            Assert.Equal(1, ModuleWorld.ReleaseOthers(released.GetPrefab(), typeof(Kept)));

            new Terminal.ConsoleCommand("leviathan_reload", "", args => { });
            Assert.True(global::Console.instance.TryRunCommand("leviathan_reload"));
            // The command was registered in lower case; removal under a differently cased name
            // still takes it away.
            ModuleWorld.RemoveCommand("Leviathan_Reload");
            Assert.False(global::Console.instance.TryRunCommand("leviathan_reload"));

            Run("wait 0.02");
            Assert.Same(reloaded, scene.GetPrefab("LeviathanAxe_module"));
            // Unity's equality reports a destroyed object as null.
            Assert.True(old == null);
            Assert.Equal(new[] { creatures[0] }, Creatures());
            Assert.Null(scene.FindInstance(released));
            Assert.Single(Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None));
        }

        [Fact]
        public void RegisterPrefabDestroysTheTemplateItReplacesWithAHolderItAloneFilled()
        {
            _ = Host;
            ZNetScene scene = ZNetScene.instance;
            // The game's tree shares its holder with the other prefabs: the holder stays.
            GameObject tree = scene.GetPrefab("tree");
            Transform shared = tree.transform.parent;
            GameObject newTree = Template("tree");
            ModuleWorld.RegisterPrefab(scene, newTree);
            // Alone in its holder: the holder goes with it.
            GameObject newer = Template("tree");
            // newTree's holder, made by Template, holds only newTree.
            Transform alone = newTree.transform.parent;
            ModuleWorld.RegisterPrefab(scene, newer);
            // The same template twice is harmless.
            ModuleWorld.RegisterPrefab(scene, newer);

            Run("wait 0.02");
            Assert.True(tree == null);
            Assert.False(shared == null);
            // Replacing newTree took its lone holder with it; the second registration of newer
            // destroyed nothing.
            Assert.True(newTree == null && alone == null);
            Assert.False(newer == null);
            Assert.Same(newer, scene.GetPrefab("tree"));
            // Exactly one prefab entry named tree remains.
            Assert.Single(scene.m_prefabs, p => p != null && p.name == "tree");
        }

        [Fact]
        public void ReleaseFreesTheInstanceFromTheSceneAndKeepsItsRecord()
        {
            Run("spawn rock 0 0 10");
            ZNetView view = Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None).Single().GetComponent<ZNetView>();
            ZDO zdo = view.GetZDO();
            ModuleWorld.Release(view);
            // A null view is accepted, and the test goes on.
            ModuleWorld.Release(null);
            Run("wait 0.02");
            Assert.True(view == null);
            Assert.Null(ZNetScene.instance.FindInstance(zdo));
            // The instance is gone from the scene both by ZDO and by its id.
            Assert.Null(ZNetScene.instance.FindInstance(zdo.m_uid));
            // The record outlives the release, for the reloaded module to take up again.
            Assert.True(zdo.IsValid());
        }
    }
}
