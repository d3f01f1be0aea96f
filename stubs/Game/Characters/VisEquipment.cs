// Stand-in for the game (the host program): a plain stand-in doing the game's part so the mod's code runs; not the game's code.
using UnityEngine;

// What a character shows of its equipment: a copy of each hand item's "attach" model, held by
// the hand bone. The owner writes the items into the network record; other views show them from it.
public partial class VisEquipment : MonoBehaviour
{
    private const string AttachChild = "attach";
    private static readonly int RightItemKey = "RightItem".GetStableHashCode();
    private static readonly int LeftItemKey = "LeftItem".GetStableHashCode();

    public Transform m_rightHand;
    public Transform m_leftHand;

    private ZNetView m_nview;
    private int m_currentRightItemHash;
    private GameObject m_rightItemInstance;
    private int m_currentLeftItemHash;
    private GameObject m_leftItemInstance;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // Another peer's view follows what the owner shows.
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        Show(zdo.GetInt(RightItemKey), null, m_rightHand, ref m_currentRightItemHash, ref m_rightItemInstance);
        Show(zdo.GetInt(LeftItemKey), null, m_leftHand, ref m_currentLeftItemHash, ref m_leftItemInstance);
    }

    public GameObject GetRightItemInstance() => m_rightItemInstance;

    public void SetRightItem(GameObject itemPrefab)
    {
        int hash = itemPrefab != null ? itemPrefab.name.GetStableHashCode() : 0;
        Publish(RightItemKey, hash);
        Show(hash, itemPrefab, m_rightHand, ref m_currentRightItemHash, ref m_rightItemInstance);
    }

    public void SetLeftItem(GameObject itemPrefab)
    {
        int hash = itemPrefab != null ? itemPrefab.name.GetStableHashCode() : 0;
        Publish(LeftItemKey, hash);
        Show(hash, itemPrefab, m_leftHand, ref m_currentLeftItemHash, ref m_leftItemInstance);
    }

    private void Publish(int key, int hash)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(key, hash);
    }

    // Shows the item of that prefab name hash; the prefab is looked up when not given.
    private static void Show(int hash, GameObject itemPrefab, Transform hand, ref int currentHash, ref GameObject instance)
    {
        if (hash == currentHash) return;
        if (instance != null) Destroy(instance);
        instance = null;
        currentHash = hash;
        if (itemPrefab == null && hash != 0 && ObjectDB.instance != null) itemPrefab = ObjectDB.instance.GetItemPrefab(hash);
        Transform attach = itemPrefab != null ? itemPrefab.transform.Find(AttachChild) : null;
        if (attach == null || hand == null) return;

        instance = Instantiate(attach.gameObject, hand, false);
        instance.name = AttachChild;
        instance.SetActive(true);
        instance.transform.localPosition = Vector3.zero;
        instance.transform.localRotation = Quaternion.identity;
        // An item in hand does not collide with anything.
        foreach (Collider collider in instance.GetComponentsInChildren<Collider>(true))
            collider.enabled = false;
    }
}
