// Stand-in only (not a Valheim name): builds the plain main-menu scene and the chat window as the game's prefabs hold them; host helpers for group, typing and arriving chat lines.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class StandInNetwork
{
    static RectTransform Node(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 position, Vector2 size)
    {
        RectTransform r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        if (parent != null) r.SetParent(parent, false);
        r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.pivot = pivot; r.anchoredPosition = position; r.sizeDelta = size;
        return r;
    }

    static TMP_Text Label(string name, Transform parent, string value, float size, TextAlignmentOptions alignment)
    {
        TMP_Text t = Node(name, parent, Vector2.zero, Vector2.one, new Vector2(.5f, .5f), Vector2.zero, Vector2.zero).gameObject.AddComponent<TextMeshProUGUI>();
        t.text = value; t.fontSize = size; t.alignment = alignment; t.raycastTarget = false;
        return t;
    }

    static Image Box(RectTransform r, Color color) { Image i = r.gameObject.AddComponent<Image>(); i.color = color; return i; }

    static GameObject CanvasRoot(string name)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.SetActive(false);
        go.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        return go;
    }

    public static FejdStartup BuildMainMenu()
    {
        GameObject root = CanvasRoot("StartGui");
        FejdStartup menu = root.AddComponent<FejdStartup>();
        Vector2 half = new Vector2(.5f, .5f), topLeft = new Vector2(0f, 1f), left = new Vector2(0f, .5f);
        menu.m_mainMenu = Node("Menu", root.transform, Vector2.zero, Vector2.one, half, Vector2.zero, Vector2.zero).gameObject;
        menu.m_menuList = Node("MenuList", menu.m_mainMenu.transform, left, left, left, new Vector2(120f, 0f), new Vector2(300f, 260f)).gameObject;
        string[] names = { "Start Game", "Settings", "Credits", "Exit" };
        for (int i = 0; i < names.Length; i++)
        {
            RectTransform r = Node(names[i], menu.m_menuList.transform, topLeft, topLeft, topLeft, new Vector2(0f, -50f * i), new Vector2(260f, 40f));
            Button b = r.gameObject.AddComponent<Button>();
            b.targetGraphic = Box(r, new Color(0f, 0f, 0f, .4f));
            Label("Text", r, names[i], 24f, TextAlignmentOptions.Left);
            if (i == 0) b.onClick.AddPersistentCall(menu, "OnStartGame");
        }
        GameObject list = Node("ServerList", root.transform, Vector2.zero, Vector2.one, half, Vector2.zero, Vector2.zero).gameObject;
        list.SetActive(false);
        list.AddComponent<ServerListGui>();
        root.SetActive(true);
        return menu;
    }

    public static Chat BuildChat()
    {
        GameObject root = CanvasRoot("Chat");
        Chat chat = root.AddComponent<Chat>();
        Vector2 zero = Vector2.zero, bottom = new Vector2(.5f, 0f);
        chat.m_chatWindow = Node("ChatWindow", root.transform, zero, zero, zero, new Vector2(20f, 140f), new Vector2(500f, 300f));
        Box(chat.m_chatWindow, new Color(0f, 0f, 0f, .5f));
        chat.m_output = Label("Output", chat.m_chatWindow, "", 18f, TextAlignmentOptions.BottomLeft);
        chat.m_output.rectTransform.offsetMin = new Vector2(10f, 50f); chat.m_output.rectTransform.offsetMax = new Vector2(-10f, -34f);
        chat.m_search = Label("Search", chat.m_chatWindow, "", 16f, TextAlignmentOptions.Left);
        RectTransform search = chat.m_search.rectTransform;
        search.anchorMin = new Vector2(0f, 1f); search.pivot = new Vector2(.5f, 1f); search.sizeDelta = new Vector2(-20f, 24f); search.anchoredPosition = new Vector2(0f, -6f);
        RectTransform input = Node("Input", chat.m_chatWindow, zero, new Vector2(1f, 0f), bottom, new Vector2(0f, 10f), new Vector2(-20f, 30f));
        Box(input, new Color(0f, 0f, 0f, .6f));
        chat.m_input = input.gameObject.AddComponent<TMP_InputField>();
        chat.m_input.textComponent = Label("Text", input, "", 18f, TextAlignmentOptions.Left);
        root.SetActive(true);
        return chat;
    }

    public static void FormGroup(params long[] peers)
    {
        if (peers.Length == 0) { Groups.API.LeaveGroup(); return; }
        List<Groups.PlayerReference> members = new List<Groups.PlayerReference> { new Groups.PlayerReference(LocalUid, LocalName()) };
        foreach (long uid in peers)
        {
            ZNetPeer peer = Net().GetPeer(uid);
            if (peer == null) throw new ArgumentException("no peer " + uid);
            members.Add(new Groups.PlayerReference(uid, peer.m_playerName));
        }
        Groups.API.SetGroup(members);
    }

    public static void TypeText(string text)
    {
        TMP_InputField input = Chat.instance == null ? null : Chat.instance.m_input;
        if (input == null || !input.gameObject.activeSelf) throw new InvalidOperationException("the chat input is not open (press Enter first)");
        int at = Mathf.Clamp(input.caretPosition, 0, input.text.Length);
        input.text = input.text.Insert(at, text);
        input.caretPosition = at + text.Length;
    }

    // Backspace pressed COUNT times (all before the caret when negative).
    public static void EraseText(int count)
    {
        TypeText("");
        TMP_InputField input = Chat.instance.m_input;
        int at = Mathf.Clamp(input.caretPosition, 0, input.text.Length), n = count < 0 ? at : Mathf.Min(count, at);
        input.text = input.text.Remove(at - n, n);
        input.caretPosition = at - n;
    }

    // A chat line from player NAME arrives (from that peer if one has the name) by the game's routed "ChatMessage".
    public static void ChatMessageArrives(string name, string text)
    {
        if (Chat.instance == null) throw new InvalidOperationException("no chat: enter the world first");
        ZNetPeer from = ZNet.instance == null ? null : ZNet.instance.GetPeers().Find(p => p.m_playerName == name);
        if (ZRoutedRpc.instance == null) Chat.instance.OnNewChatMessage(0L, name, Chat.Normal, text);
        else Deliver(from == null ? 0L : from.m_uid, "ChatMessage", new object[] { Chat.Normal, name, text });
    }

    internal static string LocalName() { return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "Player"; }
}
