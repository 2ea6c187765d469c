/*
 * Restyles the game's small minimap as a draggable, resizable panel with a day-and-time footer.
 * Each LateUpdate measures the map's screen bounds and gets the panel rect from SagaPanelWindow.
 * It then scales and shifts the minimap root to fit that rect and sizes a frame of UI images
 * behind it, and OnGUI draws the panel header and the outlined footer text. A Harmony prefix stops
 * the clock plugin's own OnGUI from drawing while the panel is active. SagaConfigPreview reports
 * whether the configuration manager window is open, so the map and menu checks do not hide the
 * panel while settings are being previewed.
 */
using System;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

public static class SagaClockDisplay
{
	/// <summary>
	/// Turns a day number and a day fraction into two lines: DAY n and a 12-hour time. The whole
	/// part of the fraction is dropped and the rest is scaled to 1440 minutes. For example, 1.5
	/// keeps .5, which gives 720 minutes, hour 12, shown as 12:00PM; hour 0 is also shown as 12,
	/// with AM.
	/// </summary>
	public static string Format(int day, double fraction)
	{
		double wholeDay=fraction-Math.Floor(fraction);
		int totalMinutes=(int)(wholeDay*1440.0);
		int hour=totalMinutes/60;
		int minute=totalMinutes%60;
		int displayedHour=hour%12;
		if(displayedHour==0) displayedHour=12;
		// InvariantCulture and the "00" minute format keep the output the same in every locale.
		return "DAY "+day.ToString(CultureInfo.InvariantCulture)+"\n"+displayedHour.ToString(CultureInfo.InvariantCulture)+":"+minute.ToString("00",CultureInfo.InvariantCulture)+(hour<12?"AM":"PM");
	}
}

[BepInPlugin("local.daltelix.clockdock","Saga Minimap","3.0.0")]
[BepInDependency("Azumatt.AzuClock",BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("local.daltelix.panelui",BepInDependency.DependencyFlags.HardDependency)]
[DefaultExecutionOrder(11000)]
public sealed class PelteDex:BaseUnityPlugin
{
	/// <summary>
	/// Static so the static Harmony prefix can read the active flag of the live plugin.
	/// </summary>
	private static PelteDex instance;
	private Harmony harmony;
	private ConfigEntry<bool> enabledPanel;
	private ConfigEntry<bool> enabledAddon;
	private SagaPanelWindow drag;
	/// <summary>
	/// Static fields of the clock plugin, read and written with a null target: its GUIStyle, its
	/// current time string and its window rect.
	/// </summary>
	private FieldInfo clockStyle,clockText,clockWindow;
	private RectTransform smallRoot,frame,header;
	/// <summary>
	/// Placement captured in Build; it is restored before every measurement and in Cleanup, so
	/// scaling never compounds across frames.
	/// </summary>
	private Vector2 originalPosition;
	private Vector3 originalScale;
	private Image mapBackground,mapBorder;
	private ConfigEntry<bool> footerBackground;
	private ConfigEntry<Color> footerColor,footerTextColor,footerStrokeColor;
	private ConfigEntry<float> footerOpacity;
	private ConfigEntry<int> footerStroke;
	private GUIStyle outlineStyle;
	private Rect panel,defaultPanel;
	/// <summary>
	/// Set true only at the end of a LateUpdate that fully laid out the panel; it gates OnGUI and
	/// the clock prefix.
	/// </summary>
	private bool active;
	/// <summary>
	/// Footer height in screen pixels, recomputed each LateUpdate from the clock font.
	/// </summary>
	private float footerHeight=32f;
	private GUIStyle textStyle;
	/// <summary>
	/// Reused buffer for GetWorldCorners, so measuring allocates no array.
	/// </summary>
	private readonly Vector3[] corners=new Vector3[4];
	/// <summary>
	/// Reflected EnvMan members used by OnGUI to build the day and time text.
	/// </summary>
	private static readonly MethodInfo currentDay=AccessTools.Method(typeof(EnvMan),"GetCurrentDay");
	private static readonly FieldInfo smoothDay=AccessTools.Field(typeof(EnvMan),"m_smoothDayFraction");

	private void Awake()
	{
		instance=this;
		enabledAddon=Config.Bind("Display","Enabled",true,"Enable Saga minimap layout and day/time styling. Disable to restore the native map and original AzuClock.");
		footerBackground=Config.Bind("Day and Time","Show Background",true,"Show the background behind day and time. Disable for text over the world.");
		footerColor=Config.Bind("Day and Time","Background Color",new Color(.035f,.04f,.035f,1f),"Footer background color; its alpha multiplies Background Opacity.");
		footerOpacity=Config.Bind("Day and Time","Background Opacity",1f,new ConfigDescription("0 is clear, 1 is fully opaque.",new AcceptableValueRange<float>(0f,1f)));
		footerTextColor=Config.Bind("Day and Time","Text Color",Color.white,"Color of both day and time. Keeps the existing font.");
		footerStrokeColor=Config.Bind("Day and Time","Stroke Color",Color.black,"Text outline color.");
		footerStroke=Config.Bind("Day and Time","Stroke Width",1,new ConfigDescription("Outline thickness in screen pixels. 0 disables it; default 1 px.",new AcceptableValueRange<int>(0,3)));
		enabledPanel=Config.Bind("Display","Dock Below Minimap",true,"Enable Saga minimap frame with day and time in its draggable footer. Retains the previous clock-dock setting key.");
		drag=new SagaPanelWindow(Config,"SagaMinimap");
		drag.MinimumWidth=120f;
		drag.MinimumHeight=150f;
		// Indexing PluginInfos throws if the clock plugin is absent; the hard dependency makes
		// BepInEx load it before this plugin.
		Type clock=Chainloader.PluginInfos["Azumatt.AzuClock"].Instance.GetType();
		clockStyle=AccessTools.Field(clock,"Style");
		clockText=AccessTools.Field(clock,"NewTimeString");
		clockWindow=AccessTools.Field(clock,"_windowRect");
		harmony=new Harmony("local.daltelix.clockdock");
		// A prefix returning false makes Harmony skip the original OnGUI.
		harmony.Patch(AccessTools.Method(clock,"OnGUI"),prefix:new HarmonyMethod(typeof(PelteDex),nameof(DrawOriginalClock)));
	}

	private static bool DrawOriginalClock()
	{
		// True runs the clock plugin's own drawing, which happens when no instance exists or the
		// panel is inactive.
		return instance==null || !instance.active;
	}

	private static Camera UICamera(RectTransform rect)
	{
		Canvas canvas=rect.GetComponentInParent<Canvas>();
		// Overlay canvases map world points to the screen without a camera, so null is passed in
		// that case.
		return canvas==null || canvas.renderMode==RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
	}

	private Rect Bounds(RectTransform rect)
	{
		rect.GetWorldCorners(corners);
		Camera camera=UICamera(rect);
		Vector2 a=RectTransformUtility.WorldToScreenPoint(camera,corners[0]);
		Vector2 b=RectTransformUtility.WorldToScreenPoint(camera,corners[2]);
		// Converts Unity screen space, where y grows up from the bottom, to IMGUI space, where y
		// grows down from the top. For example, bottom-left (10,500) and top-right (210,700) on a
		// 1080-high screen give Rect(10,380,200,200).
		return new Rect(a.x,Screen.height-b.y,b.x-a.x,b.y-a.y);
	}

	private static Image Image(Transform parent,string name,Color color)
	{
		GameObject gameObject=new GameObject(name,typeof(RectTransform),typeof(Image));
		RectTransform rect=gameObject.GetComponent<RectTransform>();
		rect.SetParent(parent,false);
		rect.anchorMin=Vector2.zero;
		rect.anchorMax=Vector2.one;
		// Anchors 0..1 with zero offsets make the image fill its parent.
		rect.offsetMin=rect.offsetMax=Vector2.zero;
		Image image=gameObject.GetComponent<Image>();
		image.color=color;
		// Without raycasting, the images never block clicks on the map beneath them.
		image.raycastTarget=false;
		return image;
	}

	private void Build(RectTransform root)
	{
		// Builds the frame hierarchy: a frame anchored at the root's bottom-left, a border, a dark
		// panel inset by 1 px, and a footer stuck to the bottom edge whose height LateUpdate sets
		// through offsetMax.
		Cleanup();
		smallRoot=root;
		originalPosition=root.anchoredPosition;
		originalScale=root.localScale;
		frame=Image(root,"Saga minimap frame",new Color(.38f,.26f,.13f,1f)).rectTransform;
		mapBorder=Image(frame,"Map border",Color.clear);
		// As first sibling the frame renders behind the minimap's own children.
		frame.SetAsFirstSibling();
		frame.anchorMin=frame.anchorMax=Vector2.zero;
		frame.pivot=Vector2.zero;
		RectTransform map=Image(frame,"Dark panel",new Color(.035f,.04f,.035f,1f)).rectTransform;
		map.offsetMin=Vector2.one;
		map.offsetMax=-Vector2.one;
		mapBackground=map.GetComponent<Image>();
		header=Image(frame,"Day and time footer",new Color(.16f,.105f,.055f,1f)).rectTransform;
		header.anchorMin=Vector2.zero;
		header.anchorMax=new Vector2(1f,0f);
	}

	private void LateUpdate()
	{
		// Reset first, so every early return leaves OnGUI and the prefix in native mode.
		active=false;
		if(!enabledAddon.Value || !enabledPanel.Value || Player.m_localPlayer==null || Minimap.instance==null){Cleanup();return;}
		Minimap minimap=Minimap.instance;
		RectTransform root=minimap.m_smallRoot.transform as RectTransform;
		// Rebuilds whenever the minimap root object changes, including the first time one is seen.
		if(root!=smallRoot) Build(root);
		if(!minimap.m_smallRoot.activeInHierarchy || SagaConfigPreview.MapVisible() || SagaConfigPreview.MenuVisible())
		{
			if(frame!=null) frame.gameObject.SetActive(false);
			return;
		}

		// Measures the unscaled map; the previous frame's scale would otherwise feed into this
		// frame's scale.
		smallRoot.anchoredPosition=originalPosition;
		smallRoot.localScale=originalScale;
		Rect mapBounds=Bounds(minimap.m_mapImageSmall.rectTransform);
		// The biome name label is merged into the bounds so the panel encloses it.
		if(minimap.m_biomeNameSmall!=null && minimap.m_biomeNameSmall.gameObject.activeInHierarchy)
		{
			Rect nameBounds=Bounds(minimap.m_biomeNameSmall.rectTransform);
			mapBounds.xMin=Mathf.Min(mapBounds.xMin,nameBounds.xMin);
			mapBounds.xMax=Mathf.Max(mapBounds.xMax,nameBounds.xMax);
			mapBounds.yMin=Mathf.Min(mapBounds.yMin,nameBounds.yMin);
			mapBounds.yMax=Mathf.Max(mapBounds.yMax,nameBounds.yMax);
		}

		GUIStyle style=clockStyle.GetValue(null) as GUIStyle;
		string text=clockText.GetValue(null) as string ?? "";
		Vector2 textSize=style==null?new Vector2(100f,24f):style.CalcSize(new GUIContent(text));
		// Leaves room for two text lines plus 10 px, with a floor of 54. A lineHeight of 22 gives
		// 54; a lineHeight of 30 gives 70.
		footerHeight=Mathf.Max(54f,2f*(style==null?22f:style.lineHeight)+10f);
		float pad=drag.ToolWindow ? 0 : 12,margin=drag.ToolWindow ? 0 : 4;
		float width=Mathf.Max(mapBounds.width+pad,150f);
		float height=mapBounds.height+footerHeight+drag.HeaderHeight+pad;
		// The default panel sits at the top-right corner, with x clamped to 0 on narrow screens.
		defaultPanel=new Rect(Mathf.Max(0,Screen.width-width-margin),margin,width,height);
		defaultPanel=drag.Sized(defaultPanel);
		// The right edge is recomputed from the width that Sized returned, keeping the same margin
		// from the screen edge.
		defaultPanel.x=Mathf.Max(0,Screen.width-defaultPanel.width-margin);
		panel=drag.Resolve(defaultPanel);
		// Takes the smaller fit ratio so the map fits both ways, and Max(1,…) avoids zero or
		// negative divisors. With a panel 312 wide, pad 12 and a map 200 wide, the width ratio is
		// 1.5; 250 px of free height against a 200-high map gives 1.25, so the scale is 1.25.
		float scale=Mathf.Min(Mathf.Max(1f,panel.width-pad)/Mathf.Max(1f,mapBounds.width),Mathf.Max(1f,panel.height-footerHeight-drag.HeaderHeight-pad)/Mathf.Max(1f,mapBounds.height));
		smallRoot.localScale=originalScale*scale;
		// Measured again because scaling moved and resized the map.
		mapBounds=Bounds(minimap.m_mapImageSmall.rectTransform);
		if(minimap.m_biomeNameSmall!=null && minimap.m_biomeNameSmall.gameObject.activeInHierarchy)
		{
			Rect nameBounds=Bounds(minimap.m_biomeNameSmall.rectTransform);
			mapBounds.xMin=Mathf.Min(mapBounds.xMin,nameBounds.xMin);
			mapBounds.xMax=Mathf.Max(mapBounds.xMax,nameBounds.xMax);
			mapBounds.yMin=Mathf.Min(mapBounds.yMin,nameBounds.yMin);
			mapBounds.yMax=Mathf.Max(mapBounds.yMax,nameBounds.yMax);
		}
		// Screen offset that centres the map horizontally in the panel and puts its top just below
		// the header plus half the padding.
		Vector2 desiredCenter=new Vector2(panel.center.x-mapBounds.center.x,panel.y+drag.HeaderHeight+pad*.5f-mapBounds.y);
		RectTransform parent=smallRoot.parent as RectTransform;
		Vector2 first,second;
		// Maps both the screen origin and the offset into parent-local space and takes the
		// difference, so canvas scaling is accounted for. The y value is negated because GUI y
		// grows downward.
		if(parent!=null && RectTransformUtility.ScreenPointToLocalPointInRectangle(parent,Vector2.zero,UICamera(smallRoot),out first) && RectTransformUtility.ScreenPointToLocalPointInRectangle(parent,new Vector2(desiredCenter.x,-desiredCenter.y),UICamera(smallRoot),out second))
			smallRoot.anchoredPosition+=second-first;

		frame.gameObject.SetActive(true);
		// The frame itself stays transparent; its children carry the visible colours.
		frame.GetComponent<Image>().color=Color.clear;
		mapBorder.color=drag.Appearance.Border;
		if(mapBackground!=null)mapBackground.color=drag.Appearance.Background(1f);
		Color footer=footerColor.Value;
		// Alpha is multiplied by the opacity, or by 0 when the background is off. For example,
		// alpha 1 with opacity .5 gives .5.
		footer.a*=footerBackground.Value?footerOpacity.Value:0f;
		header.GetComponent<Image>().color=footer;
		Vector2 panelMin,panelMax;
		// The panel's GUI corners become smallRoot-local points; the bottom edge uses
		// Screen.height minus yMax.
		RectTransformUtility.ScreenPointToLocalPointInRectangle(smallRoot,new Vector2(panel.x,Screen.height-panel.yMax),UICamera(smallRoot),out panelMin);
		RectTransformUtility.ScreenPointToLocalPointInRectangle(smallRoot,new Vector2(panel.xMax,Screen.height-panel.y),UICamera(smallRoot),out panelMax);
		frame.localPosition=new Vector3(panelMin.x,panelMin.y,0f);
		frame.sizeDelta=panelMax-panelMin;
		// Converts the footer's pixel height to frame-local units. For example, a 300 px panel
		// with a 150-unit frame turns 54 into 27.
		float border=footerHeight*(frame.rect.height/Mathf.Max(1f,panel.height));
		header.offsetMin=Vector2.zero;
		header.offsetMax=new Vector2(0f,border);
		mapBorder.rectTransform.offsetMin=new Vector2(0f,border);
		mapBorder.rectTransform.offsetMax=Vector2.zero;
		mapBackground.rectTransform.offsetMin=new Vector2(1f,border+1f);
		mapBackground.rectTransform.offsetMax=-Vector2.one;
		// Moves the clock plugin's window rect to the top centre of the panel.
		clockWindow.SetValue(null,new Rect(panel.center.x-textSize.x*.5f,panel.y+5f,Mathf.Max(1f,textSize.x),Mathf.Max(1f,textSize.y)));
		// Hides the minimap content while the panel is minimized.
		drag.ContentVisible(smallRoot.gameObject,!drag.Minimized);
		active=true;
	}

	private void OnGUI()
	{
		if(!active || !drag.Appearance.InventoryVisible){drag.Hide();return;}
		// The rect drawn here comes from drag.Place, not from LateUpdate's Resolve result.
		panel=drag.Place(defaultPanel,65f);
		if(drag.Minimized) return;
		drag.DrawHeader();
		// Reset shows only outside tool-window mode while the inventory is open; it also switches
		// this pass to the default rect.
		if(!drag.ToolWindow && InventoryGui.IsVisible() && GUI.Button(new Rect(panel.xMax-92f,panel.y+5f,54f,22f),"Reset",SagaPanelUI.ButtonStyle())){drag.ResetPosition();panel=defaultPanel;}
		GUIStyle azu=clockStyle.GetValue(null) as GUIStyle;
		// The styles are cloned once, so edits never alter the clock plugin's shared style; their
		// fields are reassigned every call.
		if(textStyle==null)
		{
			textStyle=azu==null?new GUIStyle(GUI.skin.label):new GUIStyle(azu);
			outlineStyle=new GUIStyle(textStyle);
		}
		if(azu!=null) textStyle.font=azu.font;
		textStyle.fontSize=16;
		textStyle.fontStyle=FontStyle.Normal;
		textStyle.alignment=TextAnchor.MiddleCenter;
		textStyle.normal.textColor=Color.white;
		string text=clockText.GetValue(null) as string ?? "";
		// The text comes from EnvMan's day and smooth fraction, and it is empty before EnvMan
		// exists.
		text=EnvMan.instance==null?"":SagaClockDisplay.Format((int)currentDay.Invoke(EnvMan.instance,null),(float)smoothDay.GetValue(EnvMan.instance));
		textStyle.wordWrap=false;
		// The footer strip at the panel bottom, inset 8 px horizontally and 2 px vertically.
		Rect timeRect=new Rect(panel.x+8f,panel.yMax-footerHeight+2f,panel.width-16f,footerHeight-4f);
		// Saved and restored in finally so the white tint never leaks into later GUI drawing.
		Color previousColor=GUI.color;
		GUI.color=Color.white;
		try
		{
			outlineStyle.font=textStyle.font;
			outlineStyle.fontSize=textStyle.fontSize;
			outlineStyle.fontStyle=textStyle.fontStyle;
			outlineStyle.alignment=textStyle.alignment;
			outlineStyle.wordWrap=false;
			Color stroke=footerStrokeColor.Value;
			// Stroke alpha follows the text alpha, so faded text also fades its outline.
			stroke.a*=footerTextColor.Value.a;
			outlineStyle.normal.textColor=stroke;
			int width=footerStroke.Value;
			// Draws eight copies offset by the stroke width toward each neighbour, then the text
			// on top. A width of 2 gives offsets of ±2; a width of 0 skips the outline.
			if(width>0) for(int dy=-1;dy<=1;dy++) for(int dx=-1;dx<=1;dx++) if(dx!=0 || dy!=0) GUI.Label(new Rect(timeRect.x+dx*width,timeRect.y+dy*width,timeRect.width,timeRect.height),text,outlineStyle);
			textStyle.normal.textColor=footerTextColor.Value;
			GUI.Label(timeRect,text,textStyle);
		}
		finally{GUI.color=previousColor;}
	}

	private void Cleanup()
	{
		// Restores the minimap's visibility, placement and scale and destroys the frame. Clearing
		// smallRoot forces a rebuild, and repeated calls only reset active.
		active=false;
		if(smallRoot!=null)
		{
			drag.ContentVisible(smallRoot.gameObject,true);
			smallRoot.anchoredPosition=originalPosition;
			smallRoot.localScale=originalScale;
		}
		if(frame!=null) UnityEngine.Object.Destroy(frame.gameObject);
		frame=null;
		smallRoot=null;
	}

	private void OnDestroy()
	{
		Cleanup();
		if(drag!=null)drag.Dispose();
		if(harmony!=null)harmony.UnpatchSelf();
		instance=null;
	}
}

/// <summary>
/// Reports whether the configuration manager window is showing, cached per frame; the plugin lookup
/// is retried every 2 unscaled seconds until it is found.
/// </summary>
internal static class SagaConfigPreview
{
	private static BaseUnityPlugin manager;
	private static PropertyInfo displaying;
	private static float retry;
	private static int frame=-1;
	private static bool open;

	internal static bool Open
	{
		get
		{
			// One reflection read per frame, however many callers ask.
			if(frame==Time.frameCount) return open;
			frame=Time.frameCount;
			open=false;
			if(manager==null && Time.unscaledTime>=retry)
			{
				retry=Time.unscaledTime+2f;
				PluginInfo info;
				if(BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.bepis.bepinex.configurationmanager",out info))
				{
					manager=info.Instance;
					displaying=manager.GetType().GetProperty("DisplayingWindow",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance);
				}
			}
			if(manager!=null && displaying!=null)
				try{open=(bool)displaying.GetValue(manager,null);}catch{open=false;}
			return open;
		}
	}

	/// <summary>
	/// The HUD counts as visible while the configuration window is open.
	/// </summary>
	internal static bool HudVisible(Hud hud)
		{return hud!=null&&(Open||hud.IsVisible());}
	/// <summary>
	/// These checks report false while the configuration window is open, so the panel stays shown
	/// for previews.
	/// </summary>
	internal static bool MenuVisible()
		{return !Open&&Menu.IsVisible();}
	internal static bool MapVisible()
		{return !Open&&Minimap.IsOpen();}
	internal static bool StoreVisible()
		{return !Open&&StoreGui.IsVisible();}
	internal static bool InventoryHidesHud()
		{return !Open&&InventoryGui.IsVisible();}
}
