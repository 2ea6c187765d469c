// Stand-in for Valheim's Terminal and Chat (plain stand-in): output buffer, input line, "/" commands, chat messages sent
// to everybody by the routed RPC "ChatMessage" (int type, string name, string text), window hidden after m_hideDelay.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public TMP_InputField m_input;
    public TMP_Text m_output;
    public TMP_Text m_search;
    public int m_maxBufferLength = 15;
    protected readonly List<string> m_chatBuffer = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        while (m_chatBuffer.Count > m_maxBufferLength) m_chatBuffer.RemoveAt(0);
        if (m_output != null) m_output.text = string.Join("\n", m_chatBuffer);
        Chat chat = this as Chat;
        if (chat != null) chat.m_hideTimer = 0f;
    }

    // "s"/"shout", "say", "w"/"whisper" speak on that channel; a channel command with no text sends nothing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryRunCommand(string text)
    {
        string[] words = (text ?? "").Trim().Split(new[] { ' ' }, 2);
        string rest = words.Length > 1 ? words[1].Trim() : "";
        int type;
        switch (words[0].ToLowerInvariant())
        {
            case "s": case "shout": type = Chat.Shout; break;
            case "say": type = Chat.Normal; break;
            case "w": case "whisper": type = Chat.Whisper; break;
            default: AddString("Unknown command: " + words[0]); return;
        }
        Chat chat = this as Chat;
        if (chat != null && rest.Length > 0) chat.SendText(type, rest);
    }
}

public class Chat : Terminal
{
    public const int Whisper = 0, Normal = 1, Shout = 2;
    public static Chat instance;
    public RectTransform m_chatWindow;
    public float m_hideDelay = 10f;
    internal float m_hideTimer = 9999f;
    ZRoutedRpc m_registered;

    void Awake() { instance = this; if (m_input != null) m_input.gameObject.SetActive(false); }
    void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (m_registered != ZRoutedRpc.instance)
        {
            m_registered = ZRoutedRpc.instance;
            if (m_registered != null) m_registered.Register<int, string, string>("ChatMessage", RPC_ChatMessage);
        }
        m_hideTimer += Time.deltaTime;
        if (Input.GetKeyDown(KeyCode.Return))
        {
            if (m_input.gameObject.activeSelf) SendInput();
            else { m_input.gameObject.SetActive(true); m_input.text = ""; m_input.ActivateInputField(); }
        }
        if (m_input.gameObject.activeSelf) m_hideTimer = 0f;
        m_chatWindow.gameObject.SetActive(m_hideTimer < m_hideDelay);
    }

    void Close() { m_input.text = ""; m_input.DeactivateInputField(); m_input.gameObject.SetActive(false); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendInput()
    {
        string text = m_input.text.Trim();
        Close();
        if (text.StartsWith("/")) TryRunCommand(text.Substring(1));
        else if (text.Length > 0) SendText(Normal, text);
    }

    public void SendText(int type, string text)
    {
        string name = StandInNetwork.LocalName();
        // No position goes with the message, and every channel is sent to everybody and shown to
        // all, whereas in the game normal and whisper messages reach only players near the
        // speaker.
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", type, name, text);
        else OnNewChatMessage(ZNet.GetUID(), name, type, text);
    }

    void RPC_ChatMessage(long sender, int type, string name, string text) { OnNewChatMessage(sender, name, type, text); }

    public void OnNewChatMessage(long senderID, string user, int type, string text)
    {
        if (type == Shout) text = text.ToUpperInvariant();
        else if (type == Whisper) text = text.ToLowerInvariant();
        AddString(user + ": " + text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsChatDialogWindowVisible() { return m_chatWindow != null && m_chatWindow.gameObject.activeSelf; }

    public bool HasFocus() { return m_input != null && m_input.gameObject.activeInHierarchy && m_input.isFocused; }
}
