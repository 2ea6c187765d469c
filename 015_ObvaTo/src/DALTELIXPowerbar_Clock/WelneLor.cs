/*
 * Moves the game's native status-effect icons to sit beside an anchor sized from the AzuClock
 * plugin's window rectangle. It also adds its own food-slot icons and a max-eitr boost icon,
 * cloned from the HUD's status-effect template, and draws a framed panel behind all of them. A
 * Harmony postfix on Hud.UpdateStatusEffects sorts each shown effect into special, power, other
 * and debuff groups and places them at once. LateUpdate then refreshes food slots and the boost
 * icon, places everything again and fits it into the panel each frame. The shared target lists and
 * buffPanelShift link placement, panel layout and the public anchor. The Cleanup methods put back
 * saved alphas and scales and destroy created objects when the HUD changes or the plugin is
 * destroyed.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
/// <summary>
/// The GUID is reused as the Harmony ID in Awake, so UnpatchSelf in OnDestroy removes the patches
/// made under it.
/// </summary>
[BepInPlugin("local.daltelix.skilldrainclock", "Saga Buff Bar", "3.0.2")]
[BepInDependency("local.daltelix.panelui", BepInDependency.DependencyFlags.HardDependency), BepInDependency("Azumatt.AzuClock", BepInDependency.DependencyFlags.HardDependency)]
public sealed class WelneLor : BaseUnityPlugin {
 /// <summary>
 /// Used twice: it replaces the game's food-done message, and it is shown when a food slot turns
 /// edible again.
 /// </summary>
 private const string HungryText = "You feel a lil' hungry.";
 /// <summary>
 /// Set in Awake and cleared in OnDestroy; the static Harmony callbacks, the anchor getters and
 /// FoodSlots all go through it and return early or fall back when it is null.
 /// </summary>
 private static WelneLor instance;
 private ConfigEntry<bool> enabledBar;
 private Harmony harmony;
 /// <summary>
 /// Reflected AzuClock field read with GetValue(null), so it must be static; it stays null when
 /// Awake rejects the AzuClock version, and PlaceEffect then does nothing.
 /// </summary>
 private FieldInfo clockRect;
 /// <summary>
 /// The SoftDeath item, which is the only effect placed to the right of the anchor; it is reset on
 /// every status-effect postfix.
 /// </summary>
 private RectTransform target;
 private RectTransform restedTarget;
 private RectTransform corpseRunTarget;
 private ConfigEntry<string> debuffNames;
 private ConfigEntry<float> anchorX;
 private ConfigEntry<float> anchorY;
 private ConfigEntry<float> gap;
 private ConfigEntry<float> verticalOffset;
 private bool reported;
 private SagaPanelWindow buffWindow;
 /// <summary>
 /// Panel rectangle in GUI coordinates (origin top-left), computed in UpdateBuffPanels during
 /// LateUpdate and drawn by OnGUI.
 /// </summary>
 private Rect buffDefaultPanel;
 /// <summary>
 /// Offset from the icons' natural top-left to the window's content area; GetBuffAnchor adds it so
 /// callers see where the icons actually ended up.
 /// </summary>
 private Vector2 buffPanelShift;
 private RectTransform buffHeader;
 /// <summary>
 /// Becomes true only when UpdateBuffPanels reaches its end in a frame; OnGUI hides the window
 /// whenever it is false.
 /// </summary>
 private bool buffPanelVisible;
 private ConfigEntry<float> panelOpacity;
 private ConfigEntry<float> panelScale;
 /// <summary>
 /// Container for header and row backgrounds, kept as the first child of the status-effect root so
 /// it renders behind the icons.
 /// </summary>
 private RectTransform panelLayer;
 private readonly List<RectTransform> boostTargets = new List<RectTransform>();
 private readonly List<WelneLor.BoostIcon> boostIcons = new List<WelneLor.BoostIcon>();
 /// <summary>
 /// Runtime textures and sprites from BoostSprite, kept so CleanupBoostIcons can destroy them.
 /// </summary>
 private readonly List<UnityEngine.Object> boostAssets = new List<UnityEngine.Object>();
 /// <summary>
 /// Effects whose texts have already gone through MatchText; HashSet.Add returning false stops a
 /// repeat call.
 /// </summary>
 private readonly HashSet<RectTransform> sizedEffects = new HashSet<RectTransform>();
 /// <summary>
 /// Scale each effect had when first placed; ApplyBuffScale always multiplies from this base, so
 /// per-frame scaling never compounds.
 /// </summary>
 private readonly Dictionary<RectTransform, Vector3> originalBuffScales = new Dictionary<RectTransform, Vector3>();
 private readonly List<RectTransform> panelRows = new List<RectTransform>();
 /// <summary>
 /// Screen-space rectangles with a bottom-left origin, one per icon row, later replaced by a single
 /// content rectangle.
 /// </summary>
 private readonly List<Rect> occupiedRows = new List<Rect>();
 private readonly List<RectTransform> panelEffects = new List<RectTransform>();
 private readonly Dictionary<Image, Image> foodHealWipes = new Dictionary<Image, Image>();
 private readonly List<RectTransform> powerTargets = new List<RectTransform>();
private readonly List<RectTransform> foodTargets = new List<RectTransform>();
/// <summary>
/// Alpha each hidden native food CanvasGroup had before hiding, restored in CleanupFoods.
/// </summary>
private readonly Dictionary<CanvasGroup, float> foodOriginals = new Dictionary<CanvasGroup, float>();
/// <summary>
/// CanvasGroups this plugin added itself, destroyed on cleanup once their alpha is restored.
/// </summary>
private readonly List<CanvasGroup> foodAddedGroups = new List<CanvasGroup>();
 private readonly List<RectTransform> otherTargets = new List<RectTransform>();
private readonly List<RectTransform> debuffTargets = new List<RectTransform>();
 /// <summary>
 /// Last CanEat result per food, used to spot a change from not-ready to ready.
 /// </summary>
 private readonly Dictionary<Player.Food, bool> foodReadiness = new Dictionary<Player.Food, bool>();
 /// <summary>
 /// Scratch list so stale keys can be removed after the dictionary loop rather than during it.
 /// </summary>
 private readonly List<Player.Food> staleFood = new List<Player.Food>();
 /// <summary>
 /// Every warning overlay created; LateUpdate drops destroyed entries and pulses the active ones.
 /// </summary>
 private readonly List<DALTELIXBuffWarning> warnings = new List<DALTELIXBuffWarning>();
 /// <summary>
 /// HUD the food objects were built for; a different HUD instance triggers a full cleanup and
 /// rebuild.
 /// </summary>
 private Hud foodHud;
/// <summary>
/// Closed polygon in unit-square coordinates, used by BoostShape for any kind other than 0 and 2.
/// </summary>
private static readonly Vector2[] BoostBolt = {
  new Vector2(.55f,1f),new Vector2(.18f,.48f),new Vector2(.46f,.48f),new Vector2(.31f,0),
  new Vector2(.86f,.61f),new Vector2(.57f,.61f),new Vector2(.77f,1f)};
 /// <summary>
 /// Private game fields read through reflection every frame; only this one is null-checked where it
 /// is read.
 /// </summary>
 private static readonly FieldInfo boostFoodTimer = AccessTools.Field(typeof(Player), "m_foodUpdateTimer");
 private static readonly FieldInfo regenTimer = AccessTools.Field(typeof(Player), "m_foodRegenTimer");
 private static readonly FieldInfo restingTime = AccessTools.Field(typeof(StatusEffect), "m_time");

 /// <summary>
 /// Returns whether the unit-square point (x, y), y up, lies inside the shape. Kind 0 uses the
 /// classic implicit heart curve (a²+b²−1)³ − a²b³ ≤ 0, scaled by 2.7 around (.5, .46). Kind 2 is a
 /// circle of radius .36 around (.5, .4) below y = .5 and a wedge above it, with half width (.97 −
 /// y) × .67, narrowing to a point at y = .97. For example, at y = .5 the half width is about .315.
 /// Every other kind uses an even-odd ray test against BoostBolt.
 /// </summary>
 static bool BoostShape(int kind, float x, float y) {
  if (kind == 0) { float a = (x - .5f) * 2.7f, b = (y - .46f) * 2.7f, h = a * a + b * b - 1f; return h * h * h - a * a * b * b * b <= 0f; }
  if (kind == 2) { float dx = (x - .5f) / .36f, dy = (y - .4f) / .36f; return y < .5f ? dx * dx + dy * dy < 1f : Mathf.Abs(x - .5f) < (.97f - y) * .67f; }
  bool inside = false;
  // Pairs each vertex i with the one before it, j, starting j at the last vertex so the closing
  // edge is tested too; every edge that straddles y and crosses to the right of x flips inside.
  for (int i = 0, j = BoostBolt.Length - 1; i < BoostBolt.Length; j = i++)
   if ((BoostBolt[i].y > y) != (BoostBolt[j].y > y) && x < (BoostBolt[j].x - BoostBolt[i].x) * (y - BoostBolt[i].y) / (BoostBolt[j].y - BoostBolt[i].y) + BoostBolt[i].x) inside = !inside;
  return inside;
 }
 /// <summary>
 /// Samples each of the 64×64 pixels at its centre, (x + .5) / 64, writing white with alpha 1
 /// inside the shape and 0 outside, so the Image colour alone tints it. Texture row 0 is the bottom
 /// in Unity, which matches BoostShape's upward y.
 /// </summary>
 Sprite BoostSprite(int kind) {
  var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
  var pixels = new Color[64 * 64];
  for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) pixels[y * 64 + x] = new Color(1, 1, 1, BoostShape(kind, (x + .5f) / 64f, (y + .5f) / 64f) ? 1f : 0f);
  texture.SetPixels(pixels); texture.Apply();
  var sprite = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f), 100f);
  // Both the sprite and its texture are recorded so cleanup can destroy each one.
  boostAssets.Add(sprite); boostAssets.Add(texture); return sprite;
 }
 /// <summary>
 /// Per-icon state: Clock turns the forecast into a fill amount each frame, Wipe is the grey
 /// overlay it drives, Value is the bonus label.
 /// </summary>
 sealed class BoostIcon { public readonly SagaBoostWipe Clock = new SagaBoostWipe(); public RectTransform Root; public TMP_Text Value; public Image Wipe; }
 /// <summary>
 /// Clones the HUD status-effect template into the status list and strips its animation, raycasts,
 /// texts and cooldown. It then swaps the icon for a generated shape tinted by kind (0 red, 1
 /// yellow, 2 purple), adds a grey radial overlay and puts a name label above. The root goes into
 /// boostTargets so placement and panel fitting treat it like a native effect.
 /// </summary>
 BoostIcon CreateBoost(Hud hud, int kind) {
  var root = UnityEngine.Object.Instantiate(hud.m_statusEffectTemplate, hud.m_statusEffectListRoot);
  root.name = "Saga food boost " + kind;
  // Animators are disabled so the template's animations cannot override the colours and sprite set
  // below.
  foreach (var animator in root.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
  foreach (var graphic in root.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
  foreach (var text in root.GetComponentsInChildren<TMP_Text>(true)) text.text = "";
  var cooldown = root.Find("Cooldown");
  if (cooldown) cooldown.gameObject.SetActive(false);
  // Relies on the template having children named Icon and TimeText; Find returns null otherwise.
  var icon = root.Find("Icon").GetComponent<Image>();
  icon.sprite = BoostSprite(kind); icon.type = Image.Type.Simple; icon.preserveAspect = true;
  icon.color = kind == 0 ? new Color(1f, .14f, .10f) : (kind == 1 ? new Color(1f, .8f, .12f) : new Color(.7f, .30f, 1f));
  var wipeObject = new GameObject("Next boost decrease clock", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
  var wipeRect = wipeObject.GetComponent<RectTransform>();
  wipeRect.SetParent(icon.transform, false);
  wipeRect.anchorMin = Vector2.zero; wipeRect.anchorMax = Vector2.one; wipeRect.offsetMin = wipeRect.offsetMax = Vector2.zero;
  var wipe = wipeObject.GetComponent<Image>();
  // The overlay reuses the icon's sprite so the grey fill follows the shape's outline; fill origin
  // 2 is the top for Radial360, sweeping clockwise from there.
  wipe.sprite = icon.sprite; wipe.color = new Color(.42f, .42f, .42f, .85f); wipe.type = Image.Type.Filled;
  wipe.fillMethod = Image.FillMethod.Radial360; wipe.fillOrigin = 2; wipe.fillClockwise = true;
  wipe.fillAmount = 0f; wipe.preserveAspect = true; wipe.raycastTarget = false;
  var value = root.Find("TimeText").GetComponent<TMP_Text>();
  root.Find("TimeText").gameObject.SetActive(true); value.color = new Color(.35f, 1f, .4f); value.alignment = TextAlignmentOptions.Center;
  // Cloning the TimeText label keeps the HUD's font; it is then anchored to the icon's top centre
  // with a bottom pivot, so it sits 4 px above the icon.
  var name = UnityEngine.Object.Instantiate(value, icon.transform); name.name = "Boost name";
  name.text = kind == 0 ? "Max Health" : (kind == 1 ? "Max Stamina" : "Max Eitr");
  name.color = Color.white; name.fontSize = 16f; name.enableAutoSizing = false; name.enableWordWrapping = false;
  name.alignment = TextAlignmentOptions.Center; name.raycastTarget = false;
  var nameRect = name.rectTransform;
  nameRect.anchorMin = nameRect.anchorMax = new Vector2(.5f, 1f); nameRect.pivot = new Vector2(.5f, 0f);
  nameRect.anchoredPosition = new Vector2(0f, 4f); nameRect.sizeDelta = new Vector2(120f, 24f); nameRect.localScale = Vector3.one;
  // Activated here; UpdateBoostIcons toggles it each frame afterwards.
  root.gameObject.SetActive(true); var left = new BoostIcon { Root = root, Value = value, Wipe = wipe };
  boostTargets.Add(root); return left;
 }
 /// <summary>
 /// Builds one forecast input per eaten food and feeds it to SagaFoodBoostForecast. Only kind 2
 /// (eitr) is built, stored at boostIcons[kind - 2], that is index 0. The icon shows only while the
 /// HUD is visible, the player is alive and the bonus is above zero. Predict's decrease and the
 /// summed remaining food time then drive the wipe through the icon's Clock.
 /// </summary>
 void UpdateBoostIcons() {
  var hud = Hud.instance;
  var player = Player.m_localPlayer;
  if (!hud || !player) return;
  var foods = player.GetFoods();
  bool visible = SagaConfigPreview.HudVisible(hud) && !player.IsDead();
  while (boostIcons.Count < 1) boostIcons.Add(CreateBoost(hud, 2));
  // Falls back to 0 when the reflected timer field was not found.
  double foodTimer = boostFoodTimer == null ? 0 : (float)boostFoodTimer.GetValue(player);
  double physicalTotal = 0;
  // Sum of every food's remaining time, passed to both Predict and the wipe clock.
  foreach (var food in foods) physicalTotal += food.m_time;
  for (int kind = 2; kind < 3; kind++) {
   var items = new SagaFoodBoostForecast.Food[foods.Count];
   for (int i = 0; i < foods.Count; i++) {
    var food = foods[i]; var shared = food.m_item.m_shared;
    // Base is the item's full stat for this kind, Current the value the food gives now, so
    // forecasting can compare the two.
    items[i] = new SagaFoodBoostForecast.Food {
     Remaining = food.m_time, Duration = shared.m_foodBurnTime,
     Base = kind == 0 ? shared.m_food : (kind == 1 ? shared.m_foodStamina : shared.m_foodEitr),
     Current = kind == 0 ? food.m_health : (kind == 1 ? food.m_stamina : food.m_eitr) };
   }
   int effect = SagaFoodBoostForecast.Bonus(items);
   var icon = boostIcons[kind - 2];
   icon.Root.gameObject.SetActive(visible && effect > 0);
   // The label is set even while the icon is hidden; the invariant culture keeps the number's
   // format the same in every locale.
   icon.Value.text = "+" + effect.ToString(System.Globalization.CultureInfo.InvariantCulture);
   double decrease; int changes;
   bool counted = SagaFoodBoostForecast.Predict(items, foodTimer, physicalTotal, out decrease, out changes);
   icon.Wipe.fillAmount = icon.Clock.Update(effect, physicalTotal, decrease, counted);
  }
 }
 /// <summary>
 /// Destroys the roots and generated assets (the Unity null check skips ones already gone) and
 /// clears the lists, so the next UpdateBoostIcons builds a fresh icon.
 /// </summary>
 void CleanupBoostIcons() {
  foreach (var target in boostTargets) if (target) Destroy(target.gameObject);
  boostTargets.Clear(); boostIcons.Clear();
  foreach (var asset in boostAssets) if (asset) Destroy(asset);
  boostAssets.Clear();
 }
void OnGUI() {
 // Draws nothing and hides the window unless the bar is enabled, this frame's panel layout
 // finished, the window exists and its appearance allows showing.
 if (!enabledBar.Value || !buffPanelVisible || buffWindow == null || !buffWindow.Appearance.InventoryVisible) { if (buffWindow != null) buffWindow.Hide(); return; }
 // Uses the default rectangle computed in LateUpdate; the window's own Resolve decides the final
 // placement.
 buffWindow.Place(buffDefaultPanel, 0f);
 buffWindow.DrawHeader();
}
 /// <summary>
 /// Sets the scale to the first-seen original × panelScale × Appearance.Scale; for example, an
 /// original of 1 with a scale of 1.5 stays at 1.5 each frame instead of growing.
 /// </summary>
 void ApplyBuffScale(RectTransform effect) {
  Vector3 original;
  if (!originalBuffScales.TryGetValue(effect, out original)) { original = effect.localScale; originalBuffScales.Add(effect, original); }
  effect.localScale = original * panelScale.Value * buffWindow.Appearance.Scale;
 }
 void RestoreBuffScales() {
  foreach (var item in originalBuffScales) if (item.Key) item.Key.localScale = item.Value;
  originalBuffScales.Clear();
 }
 /// <summary>
 /// Restores scales and window content before destroying the layer, then clears the row and effect
 /// lists and sizedEffects so the next update rebuilds and re-matches text.
 /// </summary>
 void CleanupBuffPanels() {
  RestoreBuffScales();
  if (buffWindow != null) buffWindow.RestoreContent();
  if (panelLayer) Destroy(panelLayer.gameObject);
  panelLayer = null; buffHeader = null; buffPanelVisible = false; buffPanelShift = Vector2.zero;
  if (buffWindow != null) buffWindow.Hide();
  panelRows.Clear(); occupiedRows.Clear(); panelEffects.Clear(); sizedEffects.Clear();
 }
 Image PanelImage(string name, Transform parent, Color color) {
  var obj = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
  obj.transform.SetParent(parent, false);
  var image = obj.GetComponent<Image>(); image.color = color; image.raycastTarget = false; return image;
 }
 /// <summary>
 /// A background image plus four 1 px edge images: indices 0 and 1 are the left and right edges, 2
 /// and 3 the bottom and top.
 /// </summary>
 RectTransform CreatePanelRow() {
  var row = PanelImage("Saga buff row", panelLayer, new Color(.035f, .040f, .035f, panelOpacity.Value));
  var rect = row.rectTransform; rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, .5f);
  for (int i = 0; i < 4; i++) {
   var edge = PanelImage("Bronze edge", rect, new Color(.48f, .33f, .17f, .65f));
   var edgeRect = edge.rectTransform; edgeRect.pivot = new Vector2(.5f, .5f);
   // Vertical edges are anchored at x = i over the full height and shifted half a pixel inward so
   // the line stays inside the row.
   if (i < 2) { edgeRect.anchorMin = new Vector2(i, 0); edgeRect.anchorMax = new Vector2(i, 1); edgeRect.sizeDelta = new Vector2(1, 0); edgeRect.anchoredPosition = new Vector2(i == 0 ? .5f : -.5f, 0); }
   else { edgeRect.anchorMin = new Vector2(0, i - 2); edgeRect.anchorMax = new Vector2(1, i - 2); edgeRect.sizeDelta = new Vector2(0, 1); edgeRect.anchoredPosition = new Vector2(0, i == 2 ? .5f : -.5f); }
  }
  return rect;
 }
 /// <summary>
 /// Fits every placed effect into a user-movable window. First it gathers each active effect's
 /// screen rectangle and merges those whose tops lie within 8 px into rows, then unions the rows
 /// into bounds. It builds a default GUI-space panel around the bounds and lets the window resolve
 /// it. Then it shrinks the icons by a fit factor about their top-left corner and moves them into
 /// the resolved content area. Last it lays out the header and a single background covering that
 /// area.
 /// </summary>
 void UpdateBuffPanels() {
  buffPanelVisible = false;
  // The layer is hidden when there is no HUD or living player, or when the HUD is hidden and the
  // inventory does not account for it.
  var hud = Hud.instance; if (!hud || !Player.m_localPlayer || Player.m_localPlayer.IsDead() || (!SagaConfigPreview.HudVisible(hud) && !SagaConfigPreview.InventoryHidesHud())) { if (panelLayer) panelLayer.gameObject.SetActive(false); return; }
  var root = hud.m_statusEffectListRoot; if (!root) return;
  if (!panelLayer) {
   panelLayer = new GameObject("Saga buff panels", typeof(RectTransform)).GetComponent<RectTransform>();
   panelLayer.SetParent(root, false); panelLayer.localPosition = Vector3.zero; panelLayer.SetAsFirstSibling();
  }
  // A null camera is what RectTransformUtility expects for screen-space overlay canvases.
  var canvas = root.GetComponentInParent<Canvas>(); var camera = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
  occupiedRows.Clear(); panelEffects.Clear();
  panelEffects.Add(target); panelEffects.Add(restedTarget); panelEffects.Add(corpseRunTarget);
  panelEffects.AddRange(boostTargets); panelEffects.AddRange(powerTargets); panelEffects.AddRange(otherTargets); panelEffects.AddRange(debuffTargets);
  foreach (var effect in panelEffects) {
   if (effect == null || !effect.gameObject.activeInHierarchy) continue;
   // Boost icons are left out because their label sizes are set in CreateBoost; other effects
   // match the window's text style once.
   if (!boostTargets.Contains(effect) && sizedEffects.Add(effect)) foreach (var text in effect.GetComponentsInChildren<TMP_Text>(true)) buffWindow.MatchText(text);
   var effectBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(effect);
   var first = RectTransformUtility.WorldToScreenPoint(camera, effect.TransformPoint(effectBounds.min)); var second = RectTransformUtility.WorldToScreenPoint(camera, effect.TransformPoint(effectBounds.max));
   // Min and Max on both corners keep the rectangle valid even if the transform flips an axis.
   var rect = Rect.MinMaxRect(Mathf.Min(first.x, second.x), Mathf.Min(first.y, second.y), Mathf.Max(first.x, second.x), Mathf.Max(first.y, second.y));
   if (rect.width <= 0 || rect.height <= 0) continue;
   int match = -1;
   // Tops within 8 px count as the same row: for example, tops at 500 and 505 merge, while 500 and
   // 510 start a new row.
   for (int i = 0; i < occupiedRows.Count; i++) if (Mathf.Abs(occupiedRows[i].yMax - rect.yMax) < 8f) { match = i; break; }
   if (match < 0) occupiedRows.Add(rect);
   else { var current = occupiedRows[match]; occupiedRows[match] = Rect.MinMaxRect(Mathf.Min(current.xMin, rect.xMin), Mathf.Min(current.yMin, rect.yMin), Mathf.Max(current.xMax, rect.xMax), Mathf.Max(current.yMax, rect.yMax)); }
  }
  panelLayer.gameObject.SetActive(occupiedRows.Count > 0);
  if (occupiedRows.Count == 0) { buffPanelShift = Vector2.zero; return; }
  var bounds = occupiedRows[0];
  foreach (var rect in occupiedRows) bounds = Rect.MinMaxRect(Mathf.Min(bounds.xMin, rect.xMin), Mathf.Min(bounds.yMin, rect.yMin), Mathf.Max(bounds.xMax, rect.xMax), Mathf.Max(bounds.yMax, rect.yMax));
  // Converts to GUI coordinates (y down) and leaves room for the header and a 6 px margin, with a
  // minimum width of 180 and top of 4. For example, with screen height 1080, bounds top 1000 and
  // header 24, y = 1080 − 1000 − 24 − 6 = 50.
  buffDefaultPanel = new Rect(Mathf.Max(0, bounds.xMin - 6), Mathf.Max(4, Screen.height - bounds.yMax - buffWindow.HeaderHeight - 6), Mathf.Max(180, bounds.width + 12), bounds.height + buffWindow.HeaderHeight + 12);
  var resolved = buffWindow.Resolve(buffDefaultPanel);
  // Ratio of the available content area to the icons' bounds on each axis, capped at 1 so icons
  // only shrink. For example, a resolved width of 212 leaves 200 px; with icons 400 px wide, fit
  // is .5 if the height allows it.
  float fit = Mathf.Min(1f, Mathf.Min(Mathf.Max(1, resolved.width - 12) / Mathf.Max(1, bounds.width), Mathf.Max(1, resolved.height - buffWindow.HeaderHeight - 12) / Mathf.Max(1, bounds.height)));
  var visualOrigin = new Vector2(bounds.xMin, bounds.yMax);
  // Moves the icons' top-left to the content origin just below the header; it is measured in GUI
  // y, so logicalShift negates y for screen space.
  buffPanelShift = new Vector2(resolved.x + 6 - bounds.xMin, resolved.y + buffWindow.HeaderHeight + 6 - (Screen.height - bounds.yMax));
  Vector2 logicalShift = new Vector2(buffPanelShift.x, -buffPanelShift.y);
  foreach (var effect in panelEffects) {
   if (effect == null || !effect.gameObject.activeInHierarchy) continue;
   var parent = effect.parent as RectTransform; if (parent == null) continue;
   var effectCanvas = effect.GetComponentInParent<Canvas>(); var effectCamera = effectCanvas == null || effectCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : effectCanvas.worldCamera;
   Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(effectCamera, effect.position);
   // Scales each icon's position about the bounds' top-left corner, then shifts it, so the icons
   // stay in the same arrangement at the smaller size.
   var scaledPoint = visualOrigin + (screenPoint - visualOrigin) * fit + logicalShift;
   // Multiplies onto the scale that PlaceTimer set from originalBuffScales earlier in this frame,
   // which is why the shrink does not accumulate.
   effect.localScale *= fit;
   Vector2 from, to;
   // The difference between the two points in the parent's local space is added to
   // anchoredPosition, moving the effect without touching its anchors.
   if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screenPoint, effectCamera, out from) && RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, scaledPoint, effectCamera, out to)) effect.anchoredPosition += (to - from);
  }
  // After the icons are moved, one rectangle covering the resolved content area (converted back to
  // bottom-up coordinates) replaces the per-row rectangles.
  occupiedRows.Clear(); occupiedRows.Add(new Rect(resolved.x + 6, Screen.height - resolved.yMax + 6, Mathf.Max(1, resolved.width - 12), Mathf.Max(1, resolved.height - buffWindow.HeaderHeight - 12)));
  if (buffHeader == null) {
   buffHeader = PanelImage("SagaBuffsPro header", panelLayer, new Color(.16f, .105f, .055f, .93f)).rectTransform;
   buffHeader.anchorMin = buffHeader.anchorMax = buffHeader.pivot = new Vector2(.5f, .5f);
   var titleObject = new GameObject("Title", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
   var titleRect = titleObject.GetComponent<RectTransform>(); titleRect.SetParent(buffHeader, false); titleRect.anchorMin = Vector2.zero; titleRect.anchorMax = Vector2.one;
   titleRect.offsetMin = new Vector2(10, 0); titleRect.offsetMax = new Vector2(-10, 0);
   var title = titleObject.GetComponent<TextMeshProUGUI>(); title.font = hud.m_healthText.font; title.fontSize = 16; title.text = "";
   title.color = SagaPanelUI.TextColor; title.alignment = TextAlignmentOptions.MidlineLeft; title.raycastTarget = false;
  }
  buffHeader.gameObject.SetActive(!buffWindow.ToolWindow);
  buffHeader.GetComponent<Image>().color = buffWindow.Appearance.Header;
  Vector2 headerFrom, headerTo;
  // The header spans a 31 px strip at the top of the resolved rectangle; the GUI y values are
  // flipped with Screen.height for screen space.
  RectTransformUtility.ScreenPointToLocalPointInRectangle(panelLayer, new Vector2(resolved.x, Screen.height - resolved.y - 31f), camera, out headerFrom);
  RectTransformUtility.ScreenPointToLocalPointInRectangle(panelLayer, new Vector2(resolved.xMax, Screen.height - resolved.y), camera, out headerTo);
  buffHeader.sizeDelta = headerTo - headerFrom; buffHeader.localPosition = (headerFrom + headerTo) * .5f;
  buffPanelVisible = true;
  while (panelRows.Count < occupiedRows.Count) panelRows.Add(CreatePanelRow());
  for (int i = 0; i < panelRows.Count; i++) {
   var row = panelRows[i]; row.gameObject.SetActive(i < occupiedRows.Count);
   if (i >= occupiedRows.Count) continue;
   var rect = occupiedRows[i]; Vector2 from, to;
   // The row rectangle is grown by 6 px on each side and kept on screen before conversion to layer
   // space.
   RectTransformUtility.ScreenPointToLocalPointInRectangle(panelLayer, new Vector2(Mathf.Max(1, rect.xMin - 6), Mathf.Max(1, rect.yMin - 6)), camera, out from);
   RectTransformUtility.ScreenPointToLocalPointInRectangle(panelLayer, new Vector2(Mathf.Min(Screen.width - 1, rect.xMax + 6), Mathf.Min(Screen.height - 1, rect.yMax + 6)), camera, out to);
   row.sizeDelta = to - from; row.localPosition = (from + to) * .5f;
   row.GetComponent<Image>().color = buffWindow.Appearance.Background(panelOpacity.Value);
   for (int edge = 0; edge < row.childCount; edge++) { var edgeImage = row.GetChild(edge).GetComponent<Image>(); if (edgeImage) { edgeImage.enabled = !buffWindow.ToolWindow; edgeImage.color = buffWindow.Appearance.Border; } }
  }
  panelLayer.SetAsFirstSibling();
  // When the window is minimized, both the panel layer and every effect are hidden through the
  // window.
  buffWindow.ContentVisible(panelLayer.gameObject, !buffWindow.Minimized);
  foreach (var effect in panelEffects) if (effect != null) buffWindow.ContentVisible(effect.gameObject, !buffWindow.Minimized);
 }
 /// <summary>
 /// Shows a grey counter-clockwise wipe for the time left until the next food-regen tick. It
 /// appears only if the player is alive, not teleporting or in the intro, the food heals and health
 /// is below max. The countdown is 10 minus the regen timer, clamped to 0 to 10. For example, a
 /// timer of 3 gives 7 and a fill of .7. It also needs a positive regen multiplier and enough food
 /// time to outlast the countdown at the current food rate.
 /// </summary>
 void UpdateFoodHealWipe(Image icon, Player.Food food) {
  var player = Player.m_localPlayer; float regenCountdown = 0; bool seconds = player && !player.IsDead() && !player.IsTeleporting() && !player.InIntro() && food.m_item != null && food.m_item.m_shared.m_foodRegen > 0 && player.GetHealth() < player.GetMaxHealth() - .001f;
  if (seconds) {
   regenCountdown = Mathf.Clamp(10 - (float)regenTimer.GetValue(player), 0, 10); float regenerationMultiplier = 1f; player.GetSEMan().ModifyHealthRegen(ref regenerationMultiplier); seconds = regenerationMultiplier > 0 && food.m_time > regenCountdown * Game.m_foodRate;
  }
  Image wipe;
  if (!foodHealWipes.TryGetValue(icon, out wipe)) {
   // The overlay is created lazily, only once it first has something to show.
   if (!seconds) return;
   var wipeObject = new GameObject("Food healing reverse wipe", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
   var wipeRect = wipeObject.GetComponent<RectTransform>(); wipeRect.SetParent(icon.transform, false); wipeRect.anchorMin = Vector2.zero; wipeRect.anchorMax = Vector2.one; wipeRect.offsetMin = wipeRect.offsetMax = Vector2.zero;
   wipe = wipeObject.GetComponent<Image>(); wipe.raycastTarget = false; wipe.type = Image.Type.Filled; wipe.fillMethod = Image.FillMethod.Radial360; wipe.fillOrigin = 2; wipe.fillClockwise = false;
   wipe.color = new Color(.42f, .42f, .42f, .85f); wipe.preserveAspect = icon.preserveAspect; foodHealWipes.Add(icon, wipe);
  }
  // The sprite is copied every frame because the food in a slot can change.
  wipe.enabled = seconds; if (!seconds) return; wipe.sprite = icon.sprite; wipe.fillAmount = regenCountdown / 10f;
 }
 void CleanupFoodHealWipes() { foreach (var wipe in foodHealWipes.Values) if (wipe) Destroy(wipe.gameObject); foodHealWipes.Clear(); }
 /// <summary>
 /// For SE_Cozy effects, remaining is m_delay minus the elapsed m_time, shown as a fill of
 /// remaining / delay plus the time text. For example, a delay of 20 with 5 elapsed leaves 15 and a
 /// fill of .75. The overlay is found by name, created only when needed, and disabled once the
 /// countdown reaches zero.
 /// </summary>
 void UpdateRestingSweep(RectTransform item, StatusEffect effect) {
  var icon = item.Find("Icon"); if (icon == null) return;
  var sweep = icon.Find("Resting countdown");
  var cozy = effect as SE_Cozy; float remaining = cozy == null ? 0 : Mathf.Max(0, cozy.m_delay - (float)restingTime.GetValue(cozy));
  if (sweep == null && remaining <= 0) return;
  Image wipe;
  if (sweep == null) {
   var countdownObject = new GameObject("Resting countdown", typeof(RectTransform), typeof(Image));
   var rect = countdownObject.GetComponent<RectTransform>(); rect.SetParent(icon, false); rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
   wipe = countdownObject.GetComponent<Image>(); wipe.raycastTarget = false; wipe.type = Image.Type.Filled; wipe.fillMethod = Image.FillMethod.Radial360; wipe.fillOrigin = 2; wipe.fillClockwise = false; wipe.color = new Color(.42f, .42f, .42f, .85f);
  } else wipe = sweep.GetComponent<Image>();
  wipe.enabled = remaining > 0;
  if (remaining > 0) {
   wipe.sprite = icon.GetComponent<Image>().sprite; wipe.fillAmount = remaining / Mathf.Max(.01f, cozy.m_delay);
   var timeText = item.Find("TimeText"); if (timeText != null) { var text = timeText.GetComponent<TMP_Text>(); text.gameObject.SetActive(true); text.text = DALTELIXBuffTime.Format(remaining); }
   SetWarning(item, false);
  }
 }
 /// <summary>
 /// Returns the live list, not a copy, and null when no plugin instance exists.
 /// </summary>
 public static List<RectTransform> FoodSlots => instance ? instance.foodTargets : null;
/// <summary>
/// Binds the config and creates the window before checking AzuClock. An unsupported clock version
/// logs an error and returns before any patch is made, which leaves clockRect null so PlaceEffect
/// stays inert.
/// </summary>
void Awake() {
instance = this;
enabledBar = Config.Bind("Display", "Enabled", true, "Enable the custom buff/debuff bar. Disabling restores native status-effect placement; Food and Power keeps its separate setting.");
buffWindow = new SagaPanelWindow(Config, "Buff Bar"); buffWindow.Appearance.ForceToolWindow = true;
panelScale = Config.Bind("Panel", "Scale", 1f, new ConfigDescription("Live size of buff, debuff and food icons, labels and timer effects. 1 = original size; 0.5 = half; 2 = double. The panel resizes and wraps automatically.", new AcceptableValueRange<float>(.5f, 2f)));
panelOpacity = Config.Bind("Panel", "Background Opacity", 0.28f, new ConfigDescription("Opacity of the dynamic buff/debuff panels.", new AcceptableValueRange<float>(0f, 1f)));
debuffNames = Config.Bind("Position", "Debuff Names", "Wet,Cold,Freezing,Burning,Poison,Frost,Spirit,Tared,Puke,Smoked,Slimed", "Comma-separated internal status-effect names to place farther left. Add names from modded debuffs here.");
anchorX = Config.Bind("Position", "Buff Anchor X", 0.48f, "Horizontal screen fraction for the independent center buff anchor.");
anchorY = Config.Bind("Position", "Buff Anchor Y", 0f, "Vertical screen fraction for the independent center buff anchor.");
gap = Config.Bind("Position", "Gap", 20f, "Pixels between the clock and its status effects.");
verticalOffset = Config.Bind("Position", "Vertical Offset", 0f, "Pixels below the clock's top edge. Positive moves down.");

var clockType = Chainloader.PluginInfos["Azumatt.AzuClock"].Instance.GetType();
clockRect = AccessTools.Field(clockType, "_windowRect");
// The type check guarantees the (Rect) cast in GetBaseBuffAnchor holds.
if (clockRect == null || clockRect.FieldType != typeof(Rect)) {
Logger.LogError("Unsupported AzuClock version: clock rectangle missing. HUD left unchanged.");
return;
}

harmony = new Harmony("local.daltelix.skilldrainclock");
// Harmony fills the postfix's __0 parameter with the first argument and its ___-prefixed
// parameters from the Hud fields of the same names.
harmony.Patch(AccessTools.Method(typeof(Hud), "UpdateStatusEffects"), postfix: new HarmonyMethod(typeof(WelneLor), nameof(AfterStatusEffects)));
harmony.Patch(AccessTools.Method(typeof(Character), "Message"), prefix: new HarmonyMethod(typeof(WelneLor), nameof(FoodMessage)));
Logger.LogInfo("Rested, Corpse Run and active Forsaken powers appear left of AzuClock; No skill drain appears right.");
}

/// <summary>
/// __1 is Message's second argument; only the local player's food-done key is swapped for
/// HungryText.
/// </summary>
static void FoodMessage(Character __instance, ref string __1) { if (__instance == Player.m_localPlayer && __1 == "$msg_food_done") __1 = HungryText; }

/// <summary>
/// When the bar is disabled, this only hides warning and resting overlays and leaves native layout
/// alone. Otherwise it resets the grouping and walks the effects and HUD items in step, up to the
/// shorter list. Each active item is laid out on the native grid and then sorted into a group.
/// PlaceTimer then runs immediately.
/// </summary>
static void AfterStatusEffects(List<StatusEffect> __0, List<RectTransform> ___m_statusEffects, float ___m_statusEffectSpacing, int ___m_effectsPerRow) {
 if (instance == null) return;
 if (!instance.enabledBar.Value) {
  foreach (var item in ___m_statusEffects) if (item != null) { var warning = item.GetComponentInChildren<DALTELIXBuffWarning>(true); if (warning) warning.gameObject.SetActive(false); var icon = item.Find("Icon"); var sweep = icon == null ? null : icon.Find("Resting countdown"); if (sweep) sweep.GetComponent<Image>().enabled = false; }
  return;
 }
 instance.target = null; instance.restedTarget = null; instance.corpseRunTarget = null;
 instance.powerTargets.Clear(); instance.otherTargets.Clear(); instance.debuffTargets.Clear();
int layoutIndex = 0;
for (int i = 0; i < __0.Count && i < ___m_statusEffects.Count; i++) {
 var item = ___m_statusEffects[i]; if (item == null) continue;
 var e = __0[i];
 bool active = e != null && !e.m_hidden;
 item.gameObject.SetActive(active);
 if (active) {
  // Effects with a lifetime get a countdown and expiry warning; untimed ones have any warning
  // cleared.
  if (e != null && !e.m_hidden && e.m_ttl > 0) instance.UpdateBuffTimer(item, Mathf.Max(0, e.GetRemaningTime()), true);
  else instance.SetWarning(item, false);
  instance.UpdateRestingSweep(item, e);

 // Names are compared both bare and with Unity's (Clone) suffix.
 bool soft = e != null && (e.name == "SoftDeath" || e.name == "SoftDeath(Clone)");
 bool rested = e != null && (e.name == "Rested" || e.name == "Rested(Clone)");
 bool corpseRun = e != null && (e.name == "CorpseRun" || e.name == "CorpseRun(Clone)");
 bool power = e != null && e.name.StartsWith("GP_", StringComparison.Ordinal);
 // Math.Max guards against zero effects per row; for example, with 4 per row and spacing 46, index
 // 5 is row 1, column 1, at (−50, −46).
 int row = layoutIndex / Math.Max(1, ___m_effectsPerRow), column = layoutIndex % Math.Max(1, ___m_effectsPerRow);
 item.anchoredPosition = new Vector2(-4f - column * ___m_statusEffectSpacing, -row * ___m_statusEffectSpacing);
 layoutIndex++;
 if (soft) instance.target = item;
 else if (rested) instance.restedTarget = item;
 else if (corpseRun) instance.corpseRunTarget = item;
 else if (power) instance.powerTargets.Add(item);
 else if (e != null && !e.m_hidden) {
  bool isDebuff = instance.IsDebuff(e);
  if (isDebuff) instance.debuffTargets.Add(item);
  else instance.otherTargets.Add(item);
 }
 }
}
 // Placing straight after the HUD's own update means the native positions written this frame are
 // replaced within the same frame.
 instance.PlaceTimer();
}

void UpdateBuffTimer(RectTransform item, float seconds, bool timerVisible) {
 var timeText = item.Find("TimeText");
 if (timeText != null) {
  var text = timeText.GetComponent<TMP_Text>();
  if (text != null) {
   text.gameObject.SetActive(timerVisible);
   text.text = DALTELIXBuffTime.Format(seconds);
  }
 }
 // Food and buffs share the same expiry rule from DALTELIXFoodReadiness.
 SetWarning(item, DALTELIXFoodReadiness.Expiry(seconds));
}

void SetWarning(RectTransform item, bool warn) { SetWarning(item, warn ? DALTELIXBuffBorder.ExpiringRed : DALTELIXBuffBorder.None); }

/// <summary>
/// Looks the overlay up by name under the Icon child and creates it only when a warning is actually
/// on; every newly created one is recorded for pulsing.
/// </summary>
void SetWarning(RectTransform item, DALTELIXBuffBorder mode) {
 bool on = mode != DALTELIXBuffBorder.None;
 var icon = item.Find("Icon");
 if (icon == null) return;
 var existing = icon.Find("DALTELIX Expiry Warning");
 if (existing == null && !on) return;
 DALTELIXBuffWarning warning;
 if (existing == null) {
  var obj = new GameObject("DALTELIX Expiry Warning", typeof(RectTransform), typeof(CanvasRenderer), typeof(DALTELIXBuffWarning));
  var rect = obj.GetComponent<RectTransform>(); rect.SetParent(icon, false); rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
  warning = obj.GetComponent<DALTELIXBuffWarning>(); warnings.Add(warning);
 } else warning = existing.GetComponent<DALTELIXBuffWarning>();
 if (warning == null) return;
 warning.Mode = mode; warning.gameObject.SetActive(on); if (on) warning.Pulse();
}

 /// <summary>
 /// Food slots are refreshed first and then deactivated right away, so PlaceTimer's activeSelf
 /// check and the panel gathering both skip them. With the bar disabled, panels are torn down and
 /// boost icons hidden.
 /// </summary>
 void LateUpdate() {
     UpdateFoods();
     foreach (var food in foodTargets) if (food) food.gameObject.SetActive(false);
     if (enabledBar.Value) { UpdateBoostIcons(); PlaceTimer(); UpdateBuffPanels(); }
     else { if (panelLayer) CleanupBuffPanels(); foreach (var boost in boostTargets) if (boost) boost.gameObject.SetActive(false); }
     // Removes overlays Unity has destroyed before pulsing the rest.
     warnings.RemoveAll(w => w == null);
     foreach (var w in warnings) if (w.gameObject.activeInHierarchy) w.Pulse();
 }

 /// <summary>
 /// SoftDeath gets its own layout to the right of the anchor. Everything else shares one layout to
 /// the left, in this order: boosts in reverse, rested, corpse run, powers, active food, other
 /// buffs, then a 12 × scale gap and the debuffs, which end up farthest left.
 /// </summary>
 void PlaceTimer() {
  if (!enabledBar.Value) return;
 Vector3 layout = Vector3.zero;
 PlaceEffect(target, false, ref layout);
 layout = Vector3.zero;
 for (int i = boostTargets.Count - 1; i >= 0; i--) { var boost = boostTargets[i]; if (boost && boost.gameObject.activeSelf) PlaceEffect(boost, true, ref layout); }
 PlaceEffect(restedTarget, true, ref layout); 
 PlaceEffect(corpseRunTarget, true, ref layout);
 foreach (var item in powerTargets) PlaceEffect(item, true, ref layout);
 foreach (var item in foodTargets) if (item && item.gameObject.activeSelf) PlaceEffect(item, true, ref layout);
 foreach (var item in otherTargets) PlaceEffect(item, true, ref layout);
 // The extra gap is added only if something is already in the current row.
 if (debuffTargets.Count > 0 && layout.x > 0) layout.x += 12f * panelScale.Value;
 foreach (var item in debuffTargets) PlaceEffect(item, true, ref layout);
 }

 /// <summary>
 /// Strips (Clone), trims, and compares case-insensitively against each comma-separated entry; the
 /// config string is split again on every call.
 /// </summary>
 bool IsDebuff(StatusEffect effect) {
  var name = effect.name.Replace("(Clone)", "").Trim();
  foreach (var configured in debuffNames.Value.Split(',')) {
   if (string.Equals(name, configured.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
  }
  return false;
 }

 /// <summary>
 /// Position comes from the anchor fractions of the screen size and size from AzuClock's window
 /// rectangle, at least 1 px. For example, with a width of 1920 and anchor X .48, x = 921.6.
 /// Without an instance or field it falls back to 100×30 at .48 and 0.
 /// </summary>
 static Rect GetBaseBuffAnchor() {
 var rectValue = instance != null && instance.clockRect != null ? (Rect)instance.clockRect.GetValue(null) : new Rect(0f, 0f, 100f, 30f);
 return new Rect(Screen.width * (instance == null ? .48f : instance.anchorX.Value), Screen.height * (instance == null ? 0f : instance.anchorY.Value),
  Mathf.Max(1f, rectValue.width), Mathf.Max(1f, rectValue.height));
}
 public static Rect GetBuffAnchor() { var rect = GetBaseBuffAnchor(); if (instance != null) rect.position += instance.buffPanelShift; return rect; }

 /// <summary>
 /// layout holds x, the width used so far in the row, y, the offset of the current row, and z, the
 /// tallest effect in it. Positions are computed top-down from the anchor and converted with
 /// Screen.height − screenY. The effect's top-left corner is then moved there through its parent's
 /// local space.
 /// </summary>
 void PlaceEffect(RectTransform target, bool leftOfClock, ref Vector3 layout) {
 if (target == null || clockRect == null) return;
 ApplyBuffScale(target);
  var clockRectValue = GetBaseBuffAnchor();
  if (clockRectValue.width <= 0 || clockRectValue.height <= 0) return;
  var parent = target.parent as RectTransform;
 var canvas = target.GetComponentInParent<Canvas>();
 if (parent == null || canvas == null) return;
 var camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
 var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(target);
 var lowerLeft = RectTransformUtility.WorldToScreenPoint(camera, target.TransformPoint(bounds.min));
 var upperRight = RectTransformUtility.WorldToScreenPoint(camera, target.TransformPoint(bounds.max));
 float effectWidth = upperRight.x - lowerLeft.x;
 float effectHeight = upperRight.y - lowerLeft.y;
 float spacing = Mathf.Max(0f, gap.Value) * panelScale.Value;
 // Starts a new row when the next effect would fall within 4 px of the screen's left edge; the row
 // advances by the tallest height plus 12 × scale.
 if (leftOfClock && layout.x > 0f && clockRectValue.xMin - spacing - layout.x - effectWidth < 4f) {
  layout.y += layout.z + 12f * panelScale.Value; layout.x = 0f; layout.z = 0f;
 }
 // Both coordinates are clamped to keep a 4 px margin from every screen edge.
 float screenX = Mathf.Clamp(leftOfClock ? clockRectValue.xMin - spacing - layout.x - effectWidth : clockRectValue.xMax + spacing, 4f, Mathf.Max(4f, Screen.width - effectWidth - 4f));
 float screenY = Mathf.Clamp(clockRectValue.yMin + verticalOffset.Value + layout.y, 4f, Mathf.Max(4f, Screen.height - effectHeight - 4f));
 var fromScreenPoint = new Vector2(lowerLeft.x, upperRight.y);
 var toScreenPoint = new Vector2(screenX, Screen.height - screenY);
 Vector2 from;
 Vector2 to;
 if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, fromScreenPoint, camera, out from) &&
  RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, toScreenPoint, camera, out to)) {
  target.anchoredPosition += (to - from);
  // The layout only advances when both screen-to-local conversions succeed.
  layout.x += effectWidth + spacing; layout.z = Mathf.Max(layout.z, effectHeight);
  if (!reported) {
   Logger.LogInfo("Positioned native status effect beside AzuClock.");
   reported = true;
  }
 }
 }

/// <summary>
/// Hides with a CanvasGroup alpha of 0 instead of deactivating the object, adds the group if
/// missing, and records the original alpha only the first time.
/// </summary>
void HideFoodObject(GameObject obj) {
var group = obj.GetComponent<CanvasGroup>();
if (group == null) { group = obj.AddComponent<CanvasGroup>(); foodAddedGroups.Add(group); }
if (!foodOriginals.ContainsKey(group)) foodOriginals.Add(group, group.alpha);
group.alpha = 0f;
}

/// <summary>
/// Also tears down boost icons and panels, and restores saved alphas before destroying the groups
/// this plugin added.
/// </summary>
void CleanupFoods() {
 CleanupBoostIcons();
 CleanupBuffPanels();
foreach (var o in foodOriginals) if (o.Key != null) o.Key.alpha = o.Value;
foodOriginals.Clear();
foreach (var g in foodAddedGroups) if (g != null) Destroy(g);
foodAddedGroups.Clear();
 CleanupFoodHealWipes();
foreach (var t in foodTargets) if (t != null) Destroy(t.gameObject);
foodTargets.Clear();
foodReadiness.Clear();
foodHud = null;
}

void UpdateFoods() {
var hud = Hud.instance;
var player = Player.m_localPlayer;
// Cleans up when the HUD or player goes away, but only if there is something to clean.
if (hud == null || player == null) { if (foodHud != null || foodTargets.Count > 0) CleanupFoods(); return; }
if (foodHud != hud) { CleanupFoods(); foodHud = hud; }
var foods = player.GetFoods();
bool newlyReady = false;
staleFood.Clear();
// Drops readiness entries for foods the player no longer has.
foreach (var food in foodReadiness.Keys) if (!foods.Contains(food)) staleFood.Add(food);
foreach (var food in staleFood) foodReadiness.Remove(food);

// Keeps at least three slots even with fewer foods.
while (foodTargets.Count < Mathf.Max(3, foods.Count)) {
var fd = UnityEngine.Object.Instantiate(hud.m_statusEffectTemplate, hud.m_statusEffectListRoot);
fd.name = "DALTELIX_FoodBuff_" + foodTargets.Count;
foreach (var anim in fd.GetComponentsInChildren<Animator>(true)) anim.enabled = false;
foreach (var graphic in fd.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
var cooldown = fd.Find("Cooldown");
if (cooldown != null) cooldown.gameObject.SetActive(false);
fd.gameObject.SetActive(true);
foodTargets.Add(fd);
}

for (int i = 0; i < foodTargets.Count; i++) {
var fd = foodTargets[i];
// A slot shows only if it holds a food, the HUD or inventory is visible and the player is alive.
fd.gameObject.SetActive(i < foods.Count && (SagaConfigPreview.HudVisible(hud) || InventoryGui.IsVisible()) && !player.IsDead());
// Unused slots are blanked: no sprite, empty texts, overlays off and no warning.
if (i >= foods.Count) {
var icon = fd.Find("Icon").GetComponent<Image>();
icon.sprite = null; icon.color = new Color(.2f, .2f, .2f, .5f);
foreach (var text in fd.GetComponentsInChildren<TMP_Text>(true)) text.text = "";
foreach (var image in icon.GetComponentsInChildren<Image>(true)) if (image != icon) image.enabled = false;
SetWarning(fd, false);
continue;
}
var food = foods[i];
var iconImage = fd.Find("Icon").GetComponent<Image>();
iconImage.sprite = food.m_item.GetIcon();
iconImage.color = Color.white;
UpdateFoodHealWipe(iconImage, food);
var name = fd.GetComponentInChildren<TMP_Text>(true);
name.text = Localization.instance.Localize(food.m_item.m_shared.m_name);
var timer = fd.Find("TimeText").GetComponent<TMP_Text>();
timer.gameObject.SetActive(true);
// Remaining seconds are the food's time divided by the food rate, or infinity when the rate is
// zero.
float foodSeconds = Game.m_foodRate > 0f ? Mathf.Max(0f, food.m_time / Game.m_foodRate) : float.PositiveInfinity;
UpdateBuffTimer(fd, foodSeconds, true);
double untilReady = DALTELIXFoodReadiness.UntilReady(food.m_time, food.m_item.m_shared.m_foodBurnTime, Game.m_foodRate);
bool ready = player.CanEat(food.m_item, false);
bool crossedReady;
// Only a food seen before as not edible can trigger the message; a food seen for the first time
// just has its state recorded.
if (foodReadiness.TryGetValue(food, out crossedReady) && !crossedReady && ready) newlyReady = true;
foodReadiness[food] = ready;
SetWarning(fd, DALTELIXFoodReadiness.Select(foodSeconds, ready, untilReady));
}
// At most one message per frame, however many foods became edible at once.
if (newlyReady && !player.IsDead()) player.Message(MessageHud.MessageType.Center, HungryText);

foreach (var icon in hud.m_foodIcons) {
if (icon == null) continue;
HideFoodObject(icon.gameObject);
// Also hides ancestors whose names start with "food", stopping at the HUD or at any ancestor of
// the status-effect root.
for (var p = icon.transform.parent; p != null && p != hud.transform && p.name.StartsWith("food", StringComparison.OrdinalIgnoreCase) &&
 !hud.m_statusEffectListRoot.IsChildOf(p); p = p.parent) HideFoodObject(p.gameObject);
}
if (hud.m_foodBarRoot != null) HideFoodObject(hud.m_foodBarRoot.gameObject);
if (hud.m_foodBaseBar != null) HideFoodObject(hud.m_foodBaseBar.gameObject);
if (hud.m_foodIcon != null) HideFoodObject(hud.m_foodIcon.gameObject);
if (hud.m_foodText != null) HideFoodObject(hud.m_foodText.gameObject);
foreach (var time in hud.m_foodTime) if (time != null) HideFoodObject(time.gameObject);
foreach (var bar in hud.m_foodBars) if (bar != null) HideFoodObject(bar.gameObject);
}

/// <summary>
/// Cleans up created objects, removes this plugin's patches, disposes the window and clears the
/// static instance so callbacks stop.
/// </summary>
void OnDestroy() { CleanupFoods(); if (harmony != null) harmony.UnpatchSelf(); if (buffWindow != null) buffWindow.Dispose(); instance = null; }
}
