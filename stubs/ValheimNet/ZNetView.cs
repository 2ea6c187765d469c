// Stand-in for Valheim's ZNetView (plain stand-in): a network object's view and its ZDO (set by the game, or made owned by this machine).
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;
    public void SetZDO(ZDO zdo) { m_zdo = zdo; }
    public ZDO GetZDO()
    {
        if (m_zdo == null && ZDOMan.instance != null) m_zdo = ZDOMan.instance.CreateNewZDO(ZDOMan.GetSessionID());
        return m_zdo;
    }
    public bool IsValid() { return GetZDO() != null; }
    public bool IsOwner() { return IsValid() && m_zdo.IsOwner(); }
    void OnDestroy() { if (m_zdo != null && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(m_zdo); m_zdo = null; }
}
