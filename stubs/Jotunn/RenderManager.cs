// Stand-in for the Jotunn modding library (not served here): a small working replacement, written from the mod's calls.
using UnityEngine;

namespace Jotunn.Managers
{
    // A renderer is not rebuilt: Render gives a blank Sprite of the asked size for the target.
    public partial class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        public Sprite Render(RenderRequest renderRequest)
        {
            if (renderRequest?.Target == null)
                return null;
            var texture = new Texture2D(renderRequest.Width, renderRequest.Height);
            texture.name = renderRequest.Target.name;
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, renderRequest.Width, renderRequest.Height), new Vector2(0.5f, 0.5f));
            sprite.name = renderRequest.Target.name;
            return sprite;
        }

        public partial class RenderRequest
        {
            public RenderRequest(GameObject target)
            {
                Target = target;
            }

            public GameObject Target { get; }
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            public bool UseCache { get; set; } = true;
        }
    }
}
