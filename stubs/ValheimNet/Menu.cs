// Stand-in for Valheim's main menu (plain stand-in): FejdStartup with its menu list and buttons (Up/Down/Return navigate m_menuButtons), ServerListGui.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_mainMenu;
    public GameObject m_menuList;
    Button[] m_menuButtons;
    int m_selected;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { m_menuButtons = m_menuList.GetComponentsInChildren<Button>(); }

    void Update()
    {
        if (m_menuButtons == null || m_menuButtons.Length == 0) return;
        int step = Input.GetKeyDown(KeyCode.DownArrow) ? 1 : Input.GetKeyDown(KeyCode.UpArrow) ? -1 : 0;
        m_selected = ((m_selected + step) % m_menuButtons.Length + m_menuButtons.Length) % m_menuButtons.Length;
        if (Input.GetKeyDown(KeyCode.Return)) m_menuButtons[m_selected].onClick.Invoke();
    }

    public void OnStartGame() { Console.WriteLine("start game: character selection"); }

    void ProceedJoinRequest(ServerJoinData joinData)
    {
        StandInNetwork.Joins.Add(joinData.ToString());
        Console.WriteLine("joining " + joinData);
    }
}

public class ServerListGui : MonoBehaviour
{
    LocalServerList m_favoriteServersList;
    void Awake() { m_favoriteServersList = new LocalServerList("$menu_favorite", GetServerListLocations("favorite")); }
    void OnDestroy() { if (m_favoriteServersList != null) m_favoriteServersList.Dispose(); }
    public static FileHelpers.FileLocation[] GetServerListLocations(string listName)
    {
        // Only one local file is returned here, while the game can also return a cloud-storage
        // location for the same list.
        return new[] { new FileHelpers.FileLocation(FileHelpers.FileSource.Local, StandInNetwork.ServerListPath(listName)) };
    }
}
