// Stands in for Valheim's ZSyncTransform: the owner of an object that moves writes where it is into its ZDO each frame.
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void LateUpdate()
    {
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().SetPosition(transform.position);
    }
}
