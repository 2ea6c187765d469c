/*
 * Moves the game's chat output, input and search box into a framed overlay panel, hides it after
 * inactivity and remembers the last chat mode prefix. Awake binds the display settings and patches
 * chat updating and dialog visibility; BindChatBehavior adds the behavior settings and patches
 * message arrival, sending and command handling, and every hook reaches the plugin through the
 * static instance. Each LateUpdate either tears the panel down or builds it for the current Chat,
 * then sets visibility from recent activity. OnGUI lets the panel window place the rect and draw
 * the header. Cleanup undoes the moves and the text and alpha overrides that Build made.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
/// <summary>
/// Pure string rules used by the send and command hooks.
/// </summary>
public static class SagaChatMode {
 /// <summary>
 /// Input is trimmed and lowercased and then matched exactly, so " /W " counts as empty but "/w bob
 /// hi" does not; an extra entry only counts if it starts with a slash, and entries are trimmed, so
 /// "/g, /p" matches "/P".
 /// </summary>
 public static bool IsEmptyChannel(string text, string extras){string l=(text ?? "").Trim().ToLowerInvariant();
  if(l.Length==0||l=="/s"||l=="/shout"||l=="/say"||l=="/w"||l=="/whisper")return true;
  foreach(string x in (extras??"").Split(','))if(x.Trim().StartsWith("/")&&l==x.Trim().ToLowerInvariant())return true;return false;}
 /// <summary>
 /// Only the first space-separated word decides: "/shout hi" gives "/shout", "/say hi" or plain
 /// "hello" gives "" (normal say), empty input or another command such as "/help" keeps the
 /// previous mode.
 /// </summary>
 public static string Remember(string text, string previous){text=(text ?? "").TrimStart();if(text.Length==0)return previous;string t=text.Split(' ')[0].ToLowerInvariant();
  if(t=="/s"||t=="/shout"||t=="/w"||t=="/whisper")return t;if(t=="/say"||!text.StartsWith("/"))return "";return previous;}
}
[BepInPlugin("local.daltelix.sagachatpro","SagaChatPro","3.0.3")]
[BepInDependency("local.daltelix.panelui",BepInDependency.DependencyFlags.HardDependency)]
public sealed class SagaChatPro : BaseUnityPlugin {
 ConfigEntry<bool> autoHideChat, rememberMode;
 ConfigEntry<float> chatHideDelay;
 /// <summary>
 /// lastMessage holds the unscaled time of the latest chat line or typing frame and drives the
 /// auto-hide delay.
 /// </summary>
 ConfigEntry<string> lastMode, extraModes;float lastMessage;
 bool wasTyping;
 void BindChatBehavior(){
  autoHideChat=Config.Bind("Behavior","Auto Hide",true,"Hide chat after inactivity; typing, inventory and F1 reveal it.");
  chatHideDelay=Config.Bind("Behavior","Hide Delay",20f,new ConfigDescription("Seconds since latest chat message.",new AcceptableValueRange<float>(0f,600f)));
  rememberMode=Config.Bind("Behavior","Remember Chat Mode",true,"Prefill the last /s, /say, /w or /whisper mode when opening chat.");
  extraModes=Config.Bind("Behavior","Additional Chat Modes","/g,/p","Comma-separated modded chat commands to remember when used, such as group or party chat. This does not add chat commands.");
  lastMode=Config.Bind("Behavior","Last Chat Mode","","Saved chat prefix. Empty means normal say.");
  // The AddString postfix stamps message time, the SendInput prefix can swallow a bare prefix, and
  // the TryRunCommand prefix can block a bare channel command.
  harmony.Patch(AccessTools.Method(typeof(Terminal),"AddString",new[]{typeof(string)}),postfix:new HarmonyMethod(typeof(SagaChatPro),"MessageArrived"));
  harmony.Patch(AccessTools.Method(typeof(Chat),"SendInput"),prefix:new HarmonyMethod(typeof(SagaChatPro),"RememberInput"));
  harmony.Patch(AccessTools.Method(typeof(Terminal),"TryRunCommand"),prefix:new HarmonyMethod(typeof(SagaChatPro),"EmptyChannelCommand"));
  // Starting the clock here makes the hide delay count from load rather than from time zero.
  lastMessage=Time.unscaledTime;
 }
 /// <summary>
 /// Returning true lets the original command run; a slash is prepended before checking, so an
 /// argument of "w" is judged as "/w" and blocked when the panel is enabled and the terminal is the
 /// chat.
 /// </summary>
 static bool EmptyChannelCommand(Terminal __instance,string __0){return instance==null||!instance.enabledPanel.Value||!(__instance is Chat)||!SagaChatMode.IsEmptyChannel("/"+(__0??"").Trim(),instance.extraModes.Value);}
 static void MessageArrived(Terminal __instance){if(instance!=null&&__instance is Chat)instance.lastMessage=Time.unscaledTime;}
 /// <summary>
 /// A bare prefix such as "/w" is cleared and the input closed without sending; resetting wasTyping
 /// lets the next opening count as a fresh open so the prefix is filled in again.
 /// </summary>
 static bool RememberInput(Chat __instance){if(instance==null||!instance.enabledPanel.Value)return true;string text=__instance.m_input.text.TrimStart();
  if(SagaChatMode.IsEmptyChannel(text,instance.extraModes.Value)){__instance.m_input.text="";__instance.m_input.gameObject.SetActive(false);instance.wasTyping=false;return false;}
  if(!instance.rememberMode.Value)return true;
  string value=SagaChatMode.Remember(text,instance.lastMode.Value);string chosen=text.Split(' ')[0].ToLowerInvariant();
  // A first word equal to any configured extra entry longer than one character overrides Remember,
  // so sending "/g hi" saves "/g".
  foreach(string extra in instance.extraModes.Value.Split(','))if(chosen==extra.Trim().ToLowerInvariant()&&chosen.Length>1)value=chosen;
  instance.lastMode.Value=value;return true;
 }
 /// <summary>
 /// Prefill happens only on the frame the input turns active while still empty; the trailing space
 /// and caret at the end let the player type the message straight away.
 /// </summary>
 void UpdateChatMode(){bool typing=chat.m_input.gameObject.activeSelf;
  if(Player.m_localPlayer!=null&&typing&&!wasTyping&&rememberMode.Value&&string.IsNullOrEmpty(chat.m_input.text)&&!string.IsNullOrEmpty(lastMode.Value)){
   chat.m_input.text=lastMode.Value+" ";chat.m_input.caretPosition=chat.m_input.text.Length;}
  // Typing refreshes lastMessage, so the panel never hides while the input is open.
  if(typing)lastMessage=Time.unscaledTime;wasTyping=typing;}
 /// <summary>
 /// Example: with a 20 second delay and the last message at 100 s, the panel stays up at 119 s and
 /// hides at 121 s unless another condition holds.
 /// </summary>
 bool ChatRecentlyActive(){return SagaConfigPreview.Open||InventoryGui.IsVisible()||!autoHideChat.Value||chat.m_input.gameObject.activeSelf||Time.unscaledTime-lastMessage<=chatHideDelay.Value;}

 static SagaChatPro instance;
 Harmony harmony;
 SagaPanelWindow window;
 ConfigEntry<bool> enabledPanel;
 ConfigEntry<float> width, height,opacity;
 Chat chat;
 GameObject canvasObject;
 RectTransform root,chatBody;
 Image panelBackground,panelHeader;
 readonly List<Image> panelEdges=new List<Image>();
 /// <summary>
 /// Maps each graphic to its maskable flag from before the first Move; later moves keep that first
 /// value.
 /// </summary>
 readonly Dictionary<MaskableGraphic,bool> maskStates=new Dictionary<MaskableGraphic,bool>();
 TMP_Text hint;
 CanvasGroup searchGroup;float searchAlpha;bool addedSearchGroup;
 /// <summary>
 /// Snapshot of a rect's parent, sibling index and layout; Restore does nothing if the rect or its
 /// old parent has been destroyed.
 /// </summary>
 sealed class SavedRect{
  public RectTransform Rect;public Transform Parent;public int Index;
  public Vector2 Min,Max,Pivot,Position,Size;public Vector3 Scale;
  public SavedRect(RectTransform r){Rect=r;Parent=r.parent;Index=r.GetSiblingIndex();Min=r.anchorMin;Max=r.anchorMax;Pivot=r.pivot;
   Position=r.anchoredPosition;Size=r.sizeDelta;Scale=r.localScale;}
  public void Restore(){if(Rect==null||Parent==null)return;
   Rect.SetParent(Parent,false);Rect.SetSiblingIndex(Index);Rect.anchorMin=Min;Rect.anchorMax=Max;Rect.pivot=Pivot;
   Rect.anchoredPosition=Position;Rect.sizeDelta=Size;Rect.localScale=Scale;}
 }
 readonly List<SavedRect> saved=new List<SavedRect>();
 CanvasGroup nativeGroup;float nativeAlpha;bool addedGroup;
 /// <summary>
 /// Once set by an exception, LateUpdate stops for the plugin's lifetime and the restored native
 /// chat stays in place.
 /// </summary>
 bool failed;
 float oldFontSize;Color oldTextColor;
 TextAlignmentOptions oldAlignment;TextOverflowModes oldOverflow;bool oldAutoSize;
 /// <summary>
 /// Panel rect in pixels measured from the screen's top-left, y downward, which is why
 /// ApplyPosition negates y.
 /// </summary>
 Rect placed;

 void Awake(){instance=this;
  enabledPanel=Config.Bind("Display","Enabled",true,"Keep chat visible in a SagaPro frame.");
  width=Config.Bind("Display","Width",460f,new ConfigDescription("Window width in pixels.",new AcceptableValueRange<float>(300f,900f)));
  height=Config.Bind("Display","Height",250f,new ConfigDescription("Window height in pixels.",new AcceptableValueRange<float>(150f,600f)));
  opacity=Config.Bind("Display","Background Opacity",.6f,new ConfigDescription("Background opacity; text stays opaque.",new AcceptableValueRange<float>(0f,1f)));
  window=new SagaPanelWindow(Config,"SagaChatPro");window.MinimumWidth=260;window.MinimumHeight=100;
  harmony=new Harmony("local.daltelix.sagachatpro");
  harmony.Patch(AccessTools.Method(typeof(Chat),"Update"),prefix:new HarmonyMethod(typeof(SagaChatPro),"BeforeChatUpdate"));
  harmony.Patch(AccessTools.Method(typeof(Chat),"IsChatDialogWindowVisible"),postfix:new HarmonyMethod(typeof(SagaChatPro),"DialogVisible"));
  BindChatBehavior();
  Logger.LogInfo("SagaChatPro: persistent history; native Enter typing/sending. Drag header with inventory open.");
 }
 /// <summary>
 /// Zeroing the native hide timer every frame stops the native chat fading itself while the panel
 /// is active.
 /// </summary>
 static void BeforeChatUpdate(Chat __instance,ref float ___m_hideTimer){if(instance!=null&&!instance.failed&&instance.enabledPanel.Value&&Player.m_localPlayer!=null)___m_hideTimer=0;}
 /// <summary>
 /// While the panel is shown, callers see the chat dialog as visible only when the chat has focus.
 /// </summary>
 static void DialogVisible(Chat __instance,ref bool __result){if(instance!=null&&instance.chat==__instance&&instance.root!=null&&instance.root.gameObject.activeInHierarchy)__result=__instance.HasFocus();}

 RectTransform Node(string name,Transform parent){var r=new GameObject(name,typeof(RectTransform)).GetComponent<RectTransform>();
  r.SetParent(parent,false);return r;}
 /// <summary>
 /// Offsets are insets from each edge, so right and top are negated into offsetMax.
 /// </summary>
 static void Stretch(RectTransform r,float left,float bottom,float right,float top){r.anchorMin=Vector2.zero;r.anchorMax=Vector2.one;r.pivot=new Vector2(.5f,.5f);
  r.offsetMin=new Vector2(left,bottom);r.offsetMax=new Vector2(-right,-top);r.localScale=Vector3.one;}
 Image Box(string name,Transform parent,Color color){var image=Node(name,parent).gameObject.AddComponent<Image>();image.color=color;image.raycastTarget=false;return image;}
 TMP_Text Label(string name,Transform parent,string value,int size,Color color){var label=Node(name,parent).gameObject.AddComponent<TextMeshProUGUI>();
  label.font=chat.m_output.font;label.text=value;label.fontSize=size;label.color=color;label.alignment=TextAlignmentOptions.Left;label.raycastTarget=false;
  var outline=label.gameObject.AddComponent<Outline>();outline.effectColor=Color.black;outline.effectDistance=new Vector2(1,-1);return label;}
 /// <summary>
 /// The rect is recorded before reparenting so Cleanup can put it back, and every child graphic is
 /// forced maskable so the RectMask2D parents clip it.
 /// </summary>
 void Move(RectTransform r,Transform parent){saved.Add(new SavedRect(r));r.SetParent(parent,false);r.localScale=Vector3.one;
  foreach(var graphic in r.GetComponentsInChildren<MaskableGraphic>(true)){if(!maskStates.ContainsKey(graphic))maskStates.Add(graphic,graphic.maskable);
   graphic.maskable=true;graphic.RecalculateClipping();}}

 void Build(Chat current){
  // Cleanup first keeps a rebuild for a new Chat instance from stacking canvases or snapshots.
  Cleanup();chat=current;
  canvasObject=new GameObject("SagaChatPro Canvas",typeof(RectTransform),typeof(Canvas),typeof(GraphicRaycaster));
  var canvas=canvasObject.GetComponent<Canvas>();
  canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.sortingOrder=10;
  root=Node("SagaChatPro",canvasObject.transform);root.anchorMin=root.anchorMax=root.pivot=new Vector2(0,1);
  root.gameObject.AddComponent<RectMask2D>();
  var frame=Box("Bronze frame",root,new Color(.38f,.26f,.13f,1));Stretch(frame.rectTransform,0,0,0,0);
  var background=Box("Dark panel",root,new Color(.035f,.04f,.035f,opacity.Value));Stretch(background.rectTransform,2,2,2,2);panelBackground=background;
  // The full frame is hidden; the four edge strips draw the border instead, because they can be
  // switched off one by one.
  frame.gameObject.SetActive(false);
  // Edges 0 and 1 are 2 px vertical strips anchored at x 0 and 1 and nudged 1 px inward; edges 2
  // and 3 are horizontal strips at y 0 and 1.
  for(int i=0;i<4;i++){var edge=Box("Frame edge "+i,root,new Color(.38f,.26f,.13f,1));panelEdges.Add(edge);var r=edge.rectTransform;
   Stretch(r,0,0,0,0);if(i<2){r.anchorMin=new Vector2(i,0);r.anchorMax=new Vector2(i,1);r.sizeDelta=new Vector2(2,0);r.anchoredPosition=new Vector2(i==0?1:-1,0);}
   else{r.anchorMin=new Vector2(0,i-2);r.anchorMax=new Vector2(1,i-2);r.sizeDelta=new Vector2(0,2);r.anchoredPosition=new Vector2(0,i==2?1:-1);}}
  var header=Box("Header",root,new Color(.16f,.105f,.055f,.93f));
  panelHeader=header;
  var headerRect=header.rectTransform;headerRect.anchorMin=new Vector2(0,1);headerRect.anchorMax=Vector2.one;headerRect.pivot=new Vector2(.5f,1);
  headerRect.sizeDelta=new Vector2(-4,29);headerRect.anchoredPosition=new Vector2(0,-2);
  var title=Label("Title",headerRect,"",16,Color.white);Stretch(title.rectTransform,10,0,10,0);

  // The native window is hidden through alpha, not deactivated; a group added here is destroyed
  // again in Cleanup.
  nativeGroup=chat.m_chatWindow.GetComponent<CanvasGroup>();addedGroup=nativeGroup==null;
  if(addedGroup)nativeGroup=chat.m_chatWindow.gameObject.AddComponent<CanvasGroup>();
  nativeAlpha=nativeGroup.alpha;nativeGroup.alpha=0;

  // Output settings are saved before the overrides below so Cleanup can restore them.
  oldTextColor=chat.m_output.color;oldFontSize=chat.m_output.fontSize;oldAutoSize=chat.m_output.enableAutoSizing;oldAlignment=chat.m_output.alignment;oldOverflow=chat.m_output.overflowMode;
  var body=Node("Clipped chat body",root);chatBody=body;Stretch(body,2,2,2,33);body.gameObject.AddComponent<RectMask2D>();
  // The 41 px bottom inset keeps history clear of the input row, which sits 8 px up and is 29 px
  // tall.
  var historyClip=Node("Clipped message history",body);Stretch(historyClip,10,41,10,6);historyClip.gameObject.AddComponent<RectMask2D>();
  Move(chat.m_output.rectTransform,historyClip);
  // Keep native word-wrap/justification; updating its actual rect moves it into the clipped history view.
  Stretch(chat.m_output.rectTransform,0,0,0,0);
  chat.m_output.enableAutoSizing=false;chat.m_output.fontSize=16;chat.m_output.alignment=TextAlignmentOptions.BottomLeft;chat.m_output.overflowMode=TextOverflowModes.Overflow;

  var input=chat.m_input.transform as RectTransform;Move(input,body);
  // The input is pinned to the bottom of the body, 29 px tall and inset 10 px on each side.
  input.anchorMin=Vector2.zero;input.anchorMax=new Vector2(1,0);input.pivot=new Vector2(.5f,0);
  input.sizeDelta=new Vector2(-20,29);input.anchoredPosition=new Vector2(0,8);
  if(chat.m_search!=null){searchGroup=chat.m_search.GetComponent<CanvasGroup>();addedSearchGroup=searchGroup==null;
   if(addedSearchGroup)searchGroup=chat.m_search.gameObject.AddComponent<CanvasGroup>();
   // The search box sits above the input row; its alpha is saved for Cleanup and reused while
   // typing.
   searchAlpha=searchGroup.alpha;Move(chat.m_search.rectTransform,body);var search=chat.m_search.rectTransform;search.anchorMin=new Vector2(0,0);search.anchorMax=new Vector2(1,0);search.pivot=new Vector2(.5f,0);
   search.sizeDelta=new Vector2(-24,55);search.anchoredPosition=new Vector2(0,39);}
  // The hint takes the same spot as the input and is shown only while not typing.
  hint=Label("Enter hint",body,"Enter to chat",14,Color.white);
  hint.rectTransform.anchorMin=Vector2.zero;hint.rectTransform.anchorMax=new Vector2(1,0);hint.rectTransform.pivot=new Vector2(.5f,0);
  hint.rectTransform.sizeDelta=new Vector2(-24,29);hint.rectTransform.anchoredPosition=new Vector2(0,8);
  placed=DefaultRect();ApplyPosition();
 }
 /// <summary>
 /// Size is clamped to the screen less 24 px but never below 100; on a 1920x1080 screen at 460x250
 /// the panel starts at (1444, 814), 16 px from the bottom-right corner.
 /// </summary>
 Rect DefaultRect(){float w=Mathf.Min(width.Value,Mathf.Max(100,Screen.width-24)),h=Mathf.Min(height.Value,Mathf.Max(100,Screen.height-24));
  return new Rect(Screen.width-w-16,Screen.height-h-16,w,h);}
 /// <summary>
 /// Colors come from the window appearance on each call, the header and edges are disabled in
 /// tool-window mode, and the body's top inset follows the header height.
 /// </summary>
 void ApplyPosition(){
  root.anchoredPosition=new Vector2(placed.x,-placed.y);root.sizeDelta=placed.size;
  if(panelBackground!=null)panelBackground.color=window.Appearance.Background(opacity.Value);
  if(panelHeader!=null){panelHeader.enabled=!window.ToolWindow;panelHeader.color=window.Appearance.Header;}
  foreach(var edge in panelEdges)if(edge!=null){edge.enabled=!window.ToolWindow;edge.color=window.Appearance.Border;}
  if(chatBody!=null)Stretch(chatBody,2,2,2,window.HeaderHeight+2);
 }
 void LateUpdate(){if(failed)return;
  try{
   // Losing the player or chat, or disabling the panel, restores native chat immediately.
   if(!enabledPanel.Value||Player.m_localPlayer==null||Chat.instance==null){if(chat!=null||canvasObject!=null)Cleanup();return;}
   // Build runs again whenever the game swaps its Chat instance.
   if(chat!=Chat.instance||root==null)Build(Chat.instance);
   UpdateChatMode();
   bool visible=ChatRecentlyActive()&&window.Appearance.InventoryVisible&&Hud.instance!=null&&(SagaConfigPreview.HudVisible(Hud.instance)||InventoryGui.IsVisible());
   bool wasVisible=root.gameObject.activeSelf;
   root.gameObject.SetActive(visible);
   // When the panel reappears while the input is already open, the field is reactivated so typing
   // continues.
   if(visible&&!wasVisible&&chat.m_input.gameObject.activeSelf)chat.m_input.ActivateInputField();
   // Alpha is forced to zero every frame in case it is changed elsewhere.
   nativeGroup.alpha=0;
   if(visible)chat.m_chatWindow.gameObject.SetActive(true);
   // Typing reopens a minimized window, and dragging is disabled while typing.
   bool typing=chat.m_input.gameObject.activeSelf;if(typing&&window.Minimized)window.Open();
   window.ContentVisible(root.gameObject,!window.Minimized);window.AllowDrag=!typing;
   hint.gameObject.SetActive(!typing);
   if(searchGroup!=null)searchGroup.alpha=typing?searchAlpha:0;
   if(!visible)window.Hide();
  }catch(Exception e){failed=true;Logger.LogError("SagaChatPro restored native chat: "+e);Cleanup();}
 }
 /// <summary>
 /// Placement runs on every GUI event, so drags and screen size changes reach the canvas rect at
 /// once.
 /// </summary>
 void OnGUI(){if(root==null||!root.gameObject.activeInHierarchy)return;placed=window.Place(DefaultRect(),0);ApplyPosition();window.DrawHeader();}
 void Cleanup(){
  if(window!=null)window.Hide();
  panelEdges.Clear();panelBackground=panelHeader=null;chatBody=null;
  // Restoring in reverse of the move order returns each rect to the parent and sibling index it
  // had before later moves.
  for(int i=saved.Count-1;i>=0;i--)saved[i].Restore();saved.Clear();
  foreach(var pair in maskStates){if(pair.Key!=null){pair.Key.maskable=pair.Value;pair.Key.RecalculateClipping();}}maskStates.Clear();
  if(chat!=null&&chat.m_output!=null){chat.m_output.color=oldTextColor;chat.m_output.fontSize=oldFontSize;chat.m_output.enableAutoSizing=oldAutoSize;
   chat.m_output.alignment=oldAlignment;chat.m_output.overflowMode=oldOverflow;}
  if(nativeGroup!=null){nativeGroup.alpha=nativeAlpha;if(addedGroup)Destroy(nativeGroup);}nativeGroup=null;addedGroup=false;
  if(searchGroup!=null){searchGroup.alpha=searchAlpha;if(addedSearchGroup)Destroy(searchGroup);}searchGroup=null;addedSearchGroup=false;
  // Destroying the canvas removes every node Build created.
  if(canvasObject!=null)Destroy(canvasObject);canvasObject=null;root=null;chat=null;}
 /// <summary>
 /// Unpatching first and clearing instance make any hook call that still arrives fall through to
 /// the native behavior.
 /// </summary>
 void OnDestroy(){if(harmony!=null)harmony.UnpatchSelf();Cleanup();if(window!=null)window.Dispose();instance=null;}
}
