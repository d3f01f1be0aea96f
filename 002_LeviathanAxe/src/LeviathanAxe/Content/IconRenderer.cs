/*
 * Renders the item's icon as a square sprite, 128 pixels by default. It copies the prefab's
 * "attach" child under a temporary root, silences its effects, turns global fog off, and asks
 * RenderManager for a fresh render. Fog is put back and the root destroyed however the render
 * ends. The result is null when there is no "attach" child or the render throws.
 */
using System;
using Jotunn.Managers;
using UnityEngine;

namespace LeviathanAxe.Content
{
    // Renders the item's icon from a copy of its "attach" model, without
    // particles, lights or fog, through Jotunn's RenderManager.
    internal static class IconRenderer
    {
        private const int Size = 128;

        /// <summary>
        /// Built once and shared by every render: a look rotation toward the normalized (-1, 1, 0),
        /// with forward as up.
        /// </summary>
        private static readonly Quaternion Rotation =
            Quaternion.LookRotation(new Vector3(-1f, 1f, 0f).normalized, Vector3.forward);

        internal static Sprite Render(GameObject itemPrefab, int size = Size)
        {
            var attach = itemPrefab.transform.Find("attach");
            if (attach == null)
                return null;

            var root = new GameObject("LeviathanAxeIcon");
            // Saved before the try, so the finally block can restore the player's fog setting even
            // after an exception.
            var fog = RenderSettings.fog;
            try
            {
                // The copy is placed at the root's origin with no rotation, whatever the pose of
                // "attach" in the prefab.
                var model = UnityEngine.Object.Instantiate(attach.gameObject, root.transform, false);
                model.transform.localPosition = Vector3.zero;
                model.transform.localRotation = Quaternion.identity;
                model.SetActive(true);

                // Passing true includes inactive children too, so nothing hidden comes back on at
                // render time.
                foreach (var particles in model.GetComponentsInChildren<ParticleSystem>(true))
                    particles.gameObject.SetActive(false);
                foreach (var light in model.GetComponentsInChildren<Light>(true))
                    light.enabled = false;

                RenderSettings.fog = false;

                return RenderManager.Instance.Render(new RenderManager.RenderRequest(root)
                {
                    Rotation = Rotation,
                    Width = size,
                    Height = size,
                    UseCache = false
                });
            }
            catch (Exception e)
            {
                Log.Warning($"Icon of \"{LeviathanAxePlugin.PluginName}\" could not be rendered: {e}");
                return null;
            }
            finally
            {
                RenderSettings.fog = fog;
                // DestroyImmediate removes the root and the model copy at once rather than at the
                // end of the frame.
                UnityEngine.Object.DestroyImmediate(root);
            }
        }
    }
}
