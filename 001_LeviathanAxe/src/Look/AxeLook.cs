using UnityEngine;
using LeviathanAxe.Content;

namespace LeviathanAxe.Look
{
    // Watches the item in the player's right hand and gives a held axe of
    // this mod its rune glow; a throw kindles the glow.
    internal sealed class AxeLook : MonoBehaviour
    {
        private Player _player;
        private GameObject _held;
        private RuneBreath _breath;
        private int _leviathanHash;

        private void Awake()
        {
            _player = GetComponent<Player>();
        }

        internal void Kindle()
        {
            Update();
            if (_breath != null) _breath.Kindle();
        }

        private void Update()
        {
            VisEquipment visual = _player != null ? _player.GetVisEquipment() : null;
            GameObject item = visual != null ? GameAccess.RightItemInstance(visual) : null;
            // The glow is set up only when the held object changes.
            if (item == _held) return;

            _held = item;
            _breath = null;
            // The hash is cached once the prefab is known. It stays 0 until the prefab exists, and
            // is computed again on later calls until then.
            if (_leviathanHash == 0 && LeviathanItem.Prefab != null)
                _leviathanHash = LeviathanItem.Prefab.name.GetStableHashCode();

            // The check uses the VisEquipment's item hash, not the object.
            if (item == null || GameAccess.VisibleRightItem(visual) != _leviathanHash) return;

            _breath = item.GetComponent<RuneBreath>();
            if (_breath == null) _breath = item.AddComponent<RuneBreath>();
            // Only the held axe gets a head light. A RuneBreath whose Shines is false drives the
            // emission alone.
            _breath.Shines = true;
        }
    }
}
