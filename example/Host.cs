// The host's part of the start: what the game with its mod loader does for the two plugins, and no more.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace LeviathanAxe.Example
{
    /// <summary>
    /// Drives the game from text commands: Run parses one line and acts on the world, and Frames
    /// advances time in fixed steps. After each step it copies new networked objects to the peer,
    /// if one joined, and prints any change of the axe's phase. Every report goes to standard
    /// output.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Each simulated frame lasts 0.02 s, so one second of waiting runs 50 frames.
        /// </summary>
        public const float FrameTime = 0.02f;
        /// <summary>
        /// Loaded in this order from the program's folder, so the first plugin type of
        /// LeviathanAxe.dll, if it has one, becomes _plugins[0], the one Set edits and quit
        /// destroys.
        /// </summary>
        private static readonly string[] PluginFiles = { "LeviathanAxe.dll", "LeviathanAxe.Module.dll" };
        /// <summary>
        /// Key of the integer that the player's network record holds for the axe's phase; Frames
        /// reads it after every frame.
        /// </summary>
        private static readonly int PhaseKey = "LeviathanAxe_phase".GetStableHashCode();

        private readonly GameObject _manager;
        private readonly List<BaseUnityPlugin> _plugins = new List<BaseUnityPlugin>();
        /// <summary>
        /// The player copy made by the peer command; null until then, or when that copy has no
        /// Player component.
        /// </summary>
        private Player _peer;
        // The records the peer has a copy of; null until the peer joins.
        private HashSet<ZDO> _mirrored;
        /// <summary>
        /// The last phase printed; it starts at 0, so a phase of 0 at the start is not reported,
        /// only changes away from it.
        /// </summary>
        private int _lastPhase;

        public Player Player { get; }
        public IReadOnlyList<BaseUnityPlugin> Plugins => _plugins;
        /// <summary>
        /// Set only by the quit command; Program stops reading commands once it is true.
        /// </summary>
        public bool Quit { get; private set; }

        // Loads the plugins as the mod loader does, builds the world, raises the content event
        // and spawns the local player with a Leviathan equipped. worldBuilt runs between the world
        // and the content event (a test takes a game prefab out there).
        public Host(string configFolder, Action worldBuilt = null)
        {
            GameWorld.Reset();
            // Must be set before the plugins are added below, because each plugin's constructor
            // builds its config file path from Paths.ConfigPath.
            Paths.ConfigPath = configFolder;
            _manager = new GameObject("BepInEx_Manager");
            // All plugins live as components of this one object, which is kept across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(_manager);
            foreach (string file in PluginFiles)
            {
                // A missing file makes LoadFrom throw, so the host is not built at all.
                Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, file));
                // Every type carrying [BepInPlugin] becomes a component, in the order GetTypes
                // returns them.
                foreach (Type type in assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
                    _plugins.Add((BaseUnityPlugin)_manager.AddComponent(type));
            }

            GameWorld.Build();
            worldBuilt?.Invoke();
            // This host has graphics: the item's icon is rendered.
            GUIManager.Headless = false;
            // The prefab lookup below has to follow this event, so that plugins adding their
            // content when it is raised have done so.
            PrefabManager.RaiseVanillaPrefabsAvailable();
            Player = GameWorld.SpawnPlayer(Vector3.zero);
            GameObject leviathan = ZNetScene.instance.GetPrefab("LeviathanAxe");
            // Without the prefab the player starts empty-handed and construction still succeeds.
            if (leviathan != null)
            {
                // Cloned so the inventory gets its own item data instead of the prefab's.
                ItemDrop.ItemData item = leviathan.GetComponent<ItemDrop>().m_itemData.Clone();
                Player.GetInventory().AddItem(item);
                Player.EquipItem(item, true);
            }
            // Exactly one frame runs here, since the loop in Frames stops once t reaches
            // FrameTime.
            Frames(FrameTime);
        }

        // Runs one command line; returns false for a line it does not understand.
        public bool Run(string line)
        {
            // A null separator array splits on any whitespace; with empty entries removed, "
            // spawn  Troll 0 0 0 " gives five words. A blank line or one starting with # does
            // nothing and counts as success.
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) return true;
            try
            {
                // The when guards fix each command's word count; a wrong count falls through to
                // "unknown command" and false, so "spawn Troll 1 2" fails. status, drop, peer and
                // quit ignore any extra words.
                switch (words[0].ToLowerInvariant())
                {
                    case "spawn" when words.Length == 5:
                        // The prefab name, then x, y and z, as in "spawn Troll 5 0 3".
                        GameObject spawned = GameWorld.Spawn(words[1], Vector(words, 2));
                        System.Console.WriteLine(spawned != null ? $"spawned {words[1]} at {spawned.transform.position}" : $"cannot spawn {words[1]}");
                        return spawned != null;
                    case "look" when words.Length == 4:
                        // The three numbers are a world point; the look direction runs from the
                        // eye to it.
                        Player.SetLookDir(Vector(words, 1) - Player.m_eye.position);
                        return true;
                    case "hold" when words.Length == 2: return Input(words[1], true);
                    case "release" when words.Length == 2: return Input(words[1], false);
                    // The key or button is held for exactly one frame, then released.
                    case "press" when words.Length == 2:
                        if (!Input(words[1], true)) return false;
                        Frames(FrameTime);
                        return Input(words[1], false);
                    case "wait" when words.Length == 2:
                        // Seconds, read with a dot as decimal mark; "wait 0.5" runs 25 frames.
                        Frames(float.Parse(words[1], CultureInfo.InvariantCulture));
                        return true;
                    case "set" when words.Length == 3: return Set(words[1], words[2]);
                    case "status": Status(); return true;
                    case "destroy" when words.Length == 4: return DestroyAt(Vector(words, 1));
                    case "drop": return Drop();
                    case "peer": Peer(); return true;
                    case "quit":
                        // Destroys the first plugin only; the one frame after lets Unity carry out
                        // the destroy, which it defers to the end of the frame, before the module
                        // report shows which patches and components remain.
                        UnityEngine.Object.Destroy(_plugins[0]);
                        Frames(FrameTime);
                        ModuleStatus();
                        Quit = true;
                        return true;
                }
            }
            catch (FormatException)
            {
                System.Console.WriteLine($"not a number in: {line}");
                return false;
            }
            System.Console.WriteLine($"unknown command: {line}");
            return false;
        }

        // Runs frames for the given time, reporting the axe's phase when it changes.
        public void Frames(float seconds)
        {
            // The 1e-4 margin absorbs rounding in the float sum: after 50 steps t may land a hair
            // under 1, and without the margin "wait 1" would run a 51st frame.
            for (float t = 0f; t < seconds - 1e-4f; t += FrameTime)
            {
                PlayerLoop.RunFrame(FrameTime);
                // Copies for the peer are made after each frame, so an object spawned during a
                // frame reaches the peer in that same frame.
                MirrorNewObjects();
                // Without a player, or with an invalid network view, the phase reads as 0.
                ZDO zdo = Player != null && Player.GetComponent<ZNetView>().IsValid() ? Player.GetComponent<ZNetView>().GetZDO() : null;
                int phase = zdo != null ? zdo.GetInt(PhaseKey, 0) : 0;
                if (phase != _lastPhase)
                {
                    _lastPhase = phase;
                    System.Console.WriteLine($"[axe] {PhaseName(phase)} at {AxePosition()} (t={Time.time:0.00})");
                }
            }
        }

        /// <summary>
        /// Finds the AxePhase enum by reflection and names the value; when the type cannot be found
        /// or no member has that number, the number itself is returned, e.g. "7".
        /// </summary>
        public static string PhaseName(int phase)
        {
            Type kind = Type.GetType("LeviathanAxe.Throwing.AxePhase, LeviathanAxe.Module");
            return kind != null ? Enum.GetName(kind, phase) ?? phase.ToString() : phase.ToString();
        }

        // Where the thrown axe of the local player is, if one is out.
        public string AxePosition()
        {
            // By instance id: the thrower's own axe is made before a peer's mirror of it.
            var relay = UnityEngine.Object.FindObjectsByType<LeviathanAxe.Throwing.ThrownAxeRelay>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID)
                .FirstOrDefault(r => r.transform.root.GetComponent<Player>() == null);
            // The first relay outside any player's hierarchy is the flying axe; with none, the axe
            // counts as in the hand.
            return relay != null ? relay.transform.position.ToString() : "hand";
        }

        /// <summary>
        /// A name that parses as a KeyCode, case ignored, goes to Unity's key state unless IsButton
        /// claims it; every other name becomes a game button, so this never fails. Enum.TryParse
        /// also accepts digits, so "97" is read as a key code.
        /// </summary>
        private bool Input(string name, bool down)
        {
            if (Enum.TryParse(name, true, out KeyCode key) && !IsButton(name))
                UnityEngine.Input.SetKey(key, down);
            else
                ZInput.SetButton(name, down);
            return true;
        }

        /// <summary>
        /// These names are always sent as game buttons, even if they also parse as key codes; any
        /// name starting with Hotbar counts.
        /// </summary>
        private static bool IsButton(string name) =>
            name is "Attack" or "SecondaryAttack" or "Hide" or "JoyHide" || name.StartsWith("Hotbar");

        private bool Set(string name, string value)
        {
            // Only the first plugin's settings are searched, and by key alone: the section is
            // ignored, and when two sections share a key the first one found wins.
            ConfigFile config = _plugins[0].Config;
            ConfigEntryBase entry = config.Keys.Where(d => d.Key == name).Select(d => config[d]).FirstOrDefault();
            if (entry == null)
            {
                System.Console.WriteLine($"no setting {name}");
                return false;
            }
            // Text that does not parse is warned of and ignored, so the line printed next shows
            // the value unchanged, while Set still returns true.
            entry.SetSerializedValue(value);
            System.Console.WriteLine($"{name} = {entry.GetSerializedValue()}");
            return true;
        }

        // The placed piece nearest the point goes, as when a player in the game breaks it.
        private static bool DestroyAt(Vector3 point)
        {
            // Takes the first collider within 1 m whose parents hold a ZNetView without a
            // Character, so players and creatures are never destroyed this way.
            ZNetView piece = Physics.OverlapSphere(point, 1f).Select(c => c.GetComponentInParent<ZNetView>())
                .FirstOrDefault(view => view != null && view.GetComponent<Character>() == null);
            if (piece == null)
            {
                System.Console.WriteLine($"nothing to destroy at {point}");
                return false;
            }
            System.Console.WriteLine($"destroyed {piece.name} at {piece.transform.position}");
            ZNetScene.instance.Destroy(piece.gameObject);
            return true;
        }

        private bool Drop()
        {
            Inventory inventory = Player.GetInventory();
            ItemDrop.ItemData axe = inventory.GetAllItems().FirstOrDefault(LeviathanAxe.Content.LeviathanItem.Is);
            if (axe == null)
            {
                System.Console.WriteLine("no Leviathan in the inventory");
                return false;
            }
            // An equipped axe is unequipped first, then taken out of the inventory.
            if (Player.IsItemEquiped(axe)) Player.UnequipItem(axe, false);
            inventory.RemoveItem(axe);
            System.Console.WriteLine("the Leviathan left the inventory");
            return true;
        }

        // A second peer joins: it makes its own, non-owning copy of the local player, then of
        // every networked object spawned from now on, as that peer would receive them.
        private void Peer()
        {
            // Records already owned at this moment are marked as mirrored, so MirrorNewObjects
            // copies only later ones; a second peer command starts the set afresh and copies the
            // player again.
            _mirrored = new HashSet<ZDO>(OwnedRecords());
            GameObject copy = ZNetScene.instance.CreateObject(Player.GetComponent<ZNetView>().GetZDO());
            _peer = copy != null ? copy.GetComponent<Player>() : null;
            System.Console.WriteLine(_peer != null ? "peer: a non-owning view of the local player mirrors the axe" : "peer: no copy");
        }

        public Player PeerPlayer => _peer;

        private void MirrorNewObjects()
        {
            // Before any peer joins, nothing is mirrored.
            if (_mirrored == null) return;
            // The owned records are listed before any copy is created; Add returns false for a
            // record already copied, so each record is mirrored once.
            foreach (ZDO zdo in OwnedRecords().ToList())
            {
                if (!_mirrored.Add(zdo)) continue;
                GameObject copy = ZNetScene.instance.CreateObject(zdo);
                Transform smoke = copy != null ? copy.transform.Find("smoke") : null;
                // Only a copy with a child named smoke is reported, together with whether that
                // child is active.
                if (smoke != null) System.Console.WriteLine($"peer: received {copy.name}, smoke {(smoke.gameObject.activeSelf ? "on" : "off")}");
            }
        }

        /// <summary>
        /// Inactive objects and views that are invalid or not the owner are left out, so copies
        /// that do not own their records are never mirrored again.
        /// </summary>
        private static IEnumerable<ZDO> OwnedRecords() =>
            UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .Where(view => view.IsValid() && view.IsOwner()).Select(view => view.GetZDO());

        private void Status()
        {
            System.Console.WriteLine($"player: health {Player.GetHealth():0.0}, right hand {Player.RightItem?.m_shared.m_name ?? "empty"}, axe {PhaseName(_lastPhase)} at {AxePosition()}");
            LookStatus();
            ModuleStatus();
            PeerStatus();
            foreach (Character character in Character.GetAllCharacters())
            {
                // Only the local player is skipped; a peer's copy of it shows up here marked as a
                // peer copy, since its view is not the owner.
                if (character == Player) continue;
                Animator animator = character.GetComponentInChildren<Animator>();
                var block = new MaterialPropertyBlock();
                // A character without a skinned mesh keeps an empty block, whose _SnowCover reads
                // 0, so snow shows as no.
                character.GetComponentInChildren<SkinnedMeshRenderer>()?.GetPropertyBlock(block);
                string effects = string.Join(" ", character.GetSEMan().GetStatusEffects().Select(e => e.name));
                // A missing animator shows as speed 0.
                System.Console.WriteLine($"{character.name}{(character.GetComponent<ZNetView>().IsOwner() ? "" : " (peer copy)")}: health {character.GetHealth():0.0} at {character.transform.position}, " +
                    $"effects [{effects}], animator speed {animator?.speed ?? 0f:0.####}, snow {(block.GetFloat("_SnowCover") > 0f ? "yes" : "no")}");
            }
        }

        // Once a peer joined, its keeper mirrors the flight with an axe of its own: two in the world.
        private void PeerStatus()
        {
            if (_peer == null) return;
            // Relays outside any player's hierarchy are thrown axes; all of them are counted, the
            // peer's mirror included.
            var axes = UnityEngine.Object.FindObjectsByType<LeviathanAxe.Throwing.ThrownAxeRelay>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID)
                .Where(r => r.transform.root.GetComponent<Player>() == null).Select(r => r.transform.position.ToString()).ToList();
            System.Console.WriteLine($"peer: thrown axes in the world {axes.Count}{(axes.Count > 0 ? " at " + string.Join(", ", axes) : "")}");
        }

        // The module's patches by Harmony id and its components on the local player.
        private void ModuleStatus()
        {
            // Owner ids with the module's prefix, each with the number of patched methods it
            // appears on.
            var owners = HarmonyLib.Harmony.GetAllPatchedMethods().SelectMany(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners)
                .Where(o => o.StartsWith("cybetec.LeviathanAxe.module.")).GroupBy(o => o).Select(g => $"{g.Key} on {g.Count()} methods");
            // Components on the player whose type comes from the module assembly, listed by short
            // type name.
            var parts = Player.GetComponents<MonoBehaviour>().Where(c => c.GetType().Assembly.GetName().Name == "LeviathanAxe.Module").Select(c => c.GetType().Name);
            System.Console.WriteLine($"module: patches [{string.Join(", ", owners)}], on the player [{string.Join(", ", parts)}]");
        }

        // The held axe's glow (its renderer's block, else its material), the lights in the right
        // hand, and the right arm's bones as the player shows them this frame.
        private void LookStatus()
        {
            VisEquipment visual = Player.GetVisEquipment();
            Renderer model = visual?.GetRightItemInstance()?.transform.Find("Model")?.GetComponent<Renderer>();
            var block = new MaterialPropertyBlock();
            model?.GetPropertyBlock(block);
            int emission = Shader.PropertyToID("_EmissionColor");
            // The glow is "none" when there is no held item, no child named Model, or no renderer
            // on it.
            string glow = model == null ? "none" : (block.HasProperty(emission) ? block.GetColor(emission) : model.sharedMaterial.GetColor(emission)).ToString();
            // With no visual equipment the list of lights is empty.
            var lights = visual?.m_rightHand.GetComponentsInChildren<Light>().Select(l => $"{l.name} {(l.enabled ? "on" : "off")} {l.intensity:0.00}/{l.range:0.0} m");
            System.Console.WriteLine($"held axe: emission {glow}, lights [{string.Join(", ", lights ?? Enumerable.Empty<string>())}]");
            Animator animator = Player.GetComponentInChildren<Animator>();
            // A bone the avatar lacks is listed with no angles.
            var arm = new[] { HumanBodyBones.RightShoulder, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand }
                .Select(b => $"{b} {animator.GetBoneTransform(b)?.localRotation.eulerAngles}");
            System.Console.WriteLine($"right arm: {string.Join(", ", arm)}");
        }

        /// <summary>
        /// Reads three numbers starting at words[first]; one that is not a number throws
        /// FormatException, which Run reports.
        /// </summary>
        private static Vector3 Vector(string[] words, int first) => new Vector3(
            float.Parse(words[first], CultureInfo.InvariantCulture),
            float.Parse(words[first + 1], CultureInfo.InvariantCulture),
            float.Parse(words[first + 2], CultureInfo.InvariantCulture));
    }
}
