// Stand-in for the game (the host program): a plain stand-in doing the game's part so the mod's code runs; not the game's code.
using UnityEngine;

// The loaded ground: here the whole built world, a square around the origin.
public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    // Half the side of the loaded square.
    public float m_loadedHalfSize = 500f;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public bool IsZoneLoaded(Vector3 point) =>
        Mathf.Abs(point.x) <= m_loadedHalfSize && Mathf.Abs(point.z) <= m_loadedHalfSize;

    // The terrain's height under the point, found by a ray cast down onto the terrain layer.
    public bool GetGroundHeight(Vector3 point, out float height)
    {
        const float Top = 10000f;
        if (Physics.Raycast(new Vector3(point.x, Top, point.z), Vector3.down, out RaycastHit hit, 2f * Top,
            LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore))
        {
            height = hit.point.y;
            return true;
        }
        height = 0f;
        return false;
    }
}
