/*
 * Replaces the game's floating damage text with drawn hitsplats. Harmony patches on
 * health-changing calls, on in-world text and on animation triggers feed the splashes list, either
 * through Add or by inserting directly; Update expires entries and OnGUI draws them on the repaint
 * event. Local-player damage and healing are measured as the health difference around ApplyDamage
 * and RPC_Heal. Enemy numbers are taken from the native text call and matched to a target using
 * contacts recorded by the Damage prefix. Each splash carries an integer kind: 0 own damage, 1 own
 * poison, 2 own heal, 3 lost maximum stamina, 4 stagger banner, 5 enemy damage, 6 enemy heal, 7
 * enemy poison and 8 blocked zero; a change of local player clears collected state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Soft dependencies let the plugin load without these two plugins, while still ordering it after
/// them when they are present.
/// </summary>
[BepInDependency("local.daltelix.panelui", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("local.daltelix.characterpanel", BepInDependency.DependencyFlags.SoftDependency)]
[BepInPlugin("local.daltelix.sagahits", "SagaHitsPro", "3.0.0")]
public sealed class SagaHitsPro : BaseUnityPlugin
{
    /// <summary>
    /// Spiky ellipse mask built once by EnsureComic; its alpha decides which pixels of each
    /// hologram frame are filled.
    /// </summary>
    private Texture2D comicTexture;
    /// <summary>
    /// Twelve animated backdrop frames for the STAGGERED banner, cycled at twelve per second by
    /// DrawComicStagger.
    /// </summary>
    private Texture2D[] hologramFrames;
    /// <summary>
    /// Copy of style made in EnsureComic for the banner text; comicOutline draws the black offset
    /// copies behind it.
    /// </summary>
    private GUIStyle comicLabel;
    private GUIStyle comicOutline;
    private ConfigEntry<bool> enemyHits;
    private Texture2D heartTexture;
    private Texture2D enemyHeartTexture;
    private ConfigEntry<bool> showStaggers;
    private ConfigEntry<float> normalMin;
    private ConfigEntry<float> normalMax;
    private ConfigEntry<float> critMin;
    private ConfigEntry<float> critMax;
    private ConfigEntry<float> critSize;
    private ConfigEntry<float> critPop;
    private ConfigEntry<float> critShake;
    private ConfigEntry<float> critRise;
    private ConfigEntry<float> fountainWidth;
    private ConfigEntry<float> fountainHeight;
    private ConfigEntry<float> fountainDrop;
    private ConfigEntry<bool> fountain;
    private ConfigEntry<bool> previewSamples;
    private ConfigEntry<Color> ownDamage;
    private ConfigEntry<Color> enemyDamage;
    private ConfigEntry<Color> ownCrit;
    private ConfigEntry<Color> enemyCrit;
    private ConfigEntry<Color> ownPoison;
    private ConfigEntry<Color> enemyPoison;
    private ConfigEntry<Color> blockedColor;
    private ConfigEntry<Color> ownHealText;
    private ConfigEntry<Color> enemyHealText;
    /// <summary>
    /// Recent hits on hostile creatures recorded by EnemyContactHit, newest last, capped at 64.
    /// EnemyText expires them after 2.5 seconds and consumes one when it matches a text position.
    /// </summary>
    private readonly List<EnemyContact> enemyContacts = new List<EnemyContact>();
    /// <summary>
    /// Time of the last STAGGERED splash per creature. It drops repeats within 0.35 seconds and
    /// lets EnemyText tell a fresh stagger from one already under way; PruneStaggers removes
    /// entries older than five seconds.
    /// </summary>
    private readonly Dictionary<Character, float> staggerTimes = new Dictionary<Character, float>();
    /// <summary>
    /// Scratch list for PruneStaggers, because keys can't be removed from the dictionary while it
    /// is being enumerated.
    /// </summary>
    private readonly List<Character> oldStaggers = new List<Character>();
    /// <summary>
    /// Unscaled time at which UpdatePreview may add its next sample. It is reset to 0 when samples
    /// are cleared, so the next opening adds one at once.
    /// </summary>
    private float nextPreview;
    /// <summary>
    /// Counts preview samples; taken modulo 6 to pick the sample phase.
    /// </summary>
    private int previewSequence;
    private readonly SagaHitLanes fountainLanes = new SagaHitLanes();
    /// <summary>
    /// Set in Awake and read by every static Harmony callback; each callback returns early while it
    /// is null.
    /// </summary>
    private static SagaHitsPro instance;
    private SagaEffectLayout personalLayout,
        enemyLayout,
        healingLayout,
        staggerLayout;
    /// <summary>
    /// Its id is used for every patch applied in Awake, and OnDestroy removes them all with
    /// UnpatchSelf.
    /// </summary>
    private Harmony harmony;
    private ConfigEntry<bool> show;
    private ConfigEntry<bool> burst;
    private ConfigEntry<float> duration;
    private ConfigEntry<float> rise;
    private ConfigEntry<float> maxHeartHeal;
    private ConfigEntry<float> maxSplatDamage;
    private ConfigEntry<int> fontSize;
    private GUIStyle style;
    private GUIStyle shadowStyle;
    /// <summary>
    /// Reflected static Style field of another plugin, looked up until found; when its value is a
    /// GUIStyle, its font is reused for splat text.
    /// </summary>
    private FieldInfo clockStyle;
    private Texture2D burstTexture;
    /// <summary>
    /// Local player the current splashes belong to. Add, Update, BeforeFood and
    /// AfterAnimationTrigger compare it with Player.m_localPlayer and clear collected state when it
    /// differs.
    /// </summary>
    private Player owner;
    /// <summary>
    /// Running counter that Add turns into a side lane; see the lane trace there.
    /// </summary>
    private int sequence;
    /// <summary>
    /// Fractional maximum-stamina loss not yet shown; AfterFood shows only whole points and carries
    /// the remainder.
    /// </summary>
    private float pendingStaminaLoss;
    /// <summary>
    /// Splashes being drawn, oldest first, held at 32 entries by Add and AfterAnimationTrigger
    /// evicting before they insert at the cap.
    /// </summary>
    private readonly List<Splash> splashes = new List<Splash>();
    /// <summary>
    /// Static stack of open ApplyDamage captures, so that a nested call for the same target can
    /// credit its damage to the enclosing capture.
    /// </summary>
    private static readonly List<Capture> captures = new List<Capture>();
    /// <summary>
    /// Same stacking as captures, used for nested RPC_Heal calls.
    /// </summary>
    private static readonly List<Capture> heals = new List<Capture>();

    /// <summary>
    /// One hostile hit seen by the Damage prefix, kept until EnemyText pairs it with native text at
    /// nearly the same point.
    /// </summary>
    private sealed class EnemyContact
    {
        public Character Target;
        public Vector3 Point;
        /// <summary>
        /// Unscaled time of the hit, compared against the 2.5-second expiry.
        /// </summary>
        public float Time;
        public bool Poison;
        /// <summary>
        /// True when the target was already staggering as the hit arrived.
        /// </summary>
        public bool Critical;
    }

    /// <summary>
    /// Health snapshot taken in a prefix and handed to the matching finalizer through Harmony's
    /// __state.
    /// </summary>
    public sealed class Capture
    {
        public Character Target;
        /// <summary>
        /// Health before the call; clamped at zero for damage.
        /// </summary>
        public float Before;
        /// <summary>
        /// Amount already shown by nested calls for the same target. It is subtracted from this
        /// call's total so the same loss isn't shown twice.
        /// </summary>
        public float Nested;
        public Vector3 Position;
        public bool Poison;
        public bool Critical;
    }

    /// <summary>
    /// One drawn number or banner; Kind selects its colour, motion, layout group and backdrop in
    /// OnGUI.
    /// </summary>
    private sealed class Splash
    {
        /// <summary>
        /// Sample added by UpdatePreview. It is drawn at a fixed screen point, and all samples are
        /// removed together when previewing stops.
        /// </summary>
        public bool Preview;
        /// <summary>
        /// Side from fountainLanes.Next, passed to SagaHitMotion.Fountain; 0 for kinds that don't
        /// fountain.
        /// </summary>
        public int FountainSide;
        public Vector3 Position;
        /// <summary>
        /// Unscaled creation time, from which age and fade are derived.
        /// </summary>
        public float Born;
        /// <summary>
        /// Side offset from Add's lane counter, one of -2 to 2, multiplied into a pixel offset in
        /// OnGUI.
        /// </summary>
        public float Lane;
        /// <summary>
        /// Number the text was built from; it also scales splats and hearts.
        /// </summary>
        public float Amount;
        public string Text;
        public int Kind;
        /// <summary>
        /// Character whose centre the splash tracks each frame; a stagger banner whose target has
        /// gone is skipped.
        /// </summary>
        public Character Follow;
        public bool Critical;
        /// <summary>
        /// Smoothed screen position for own splashes, so camera movement doesn't jerk them;
        /// HasScreenAnchor marks it as set.
        /// </summary>
        public Vector2 ScreenAnchor;
        public bool HasScreenAnchor;
        /// <summary>
        /// Frame in which ScreenAnchor was last smoothed; -1 means never, so the first draw updates
        /// it.
        /// </summary>
        public int AnchorFrame = -1;
    }

    /// <summary>
    /// Stamina state captured before UpdateFood; Valid stays false when the prefix decided to
    /// ignore the call.
    /// </summary>
    public struct FoodSnapshot
    {
        public bool Valid;
        public float Maximum;
        public float FoodStamina;
    }

    /// <summary>
    /// Claims native Blocked text when its value parses as zero and replaces it with a blue "0"
    /// splat on the nearest character within 1.5 metres, which is a squared distance below 2.25.
    /// Any other text returns false, so NativeText keeps checking. When no character is that close,
    /// the target stays null and the splash stays at the given point. Example: a "0" one metre from
    /// a creature's centre gives a squared distance of 1, so that creature is followed.
    /// </summary>
    private bool BlueBlock(DamageText.TextType type, Vector3 point, string value)
    {
        if (type != DamageText.TextType.Blocked || Player.m_localPlayer == null)
            return false;
        float amount;
        if (
            !float.TryParse(
                value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out amount
            )
            || float.IsNaN(amount)
            || Mathf.Abs(amount) > 0.0001f
        )
            return false;
        // The nearest character wins: best shrinks as closer candidates are found, starting at the
        // squared 1.5-metre radius.
        Character target = null;
        float best = 2.25f;
        foreach (Character candidate in Character.GetAllCharacters())
        {
            if (candidate == null)
                continue;
            float distance = (candidate.GetCenterPoint() - point).sqrMagnitude;
            if (distance < best)
            {
                best = distance;
                target = candidate;
            }
        }
        Add(0f, point, 8, target);
        return true;
    }

    /// <summary>
    /// Builds the stagger banner textures once; the comicTexture check makes later calls cost
    /// nothing. The styles are copied from style, so EnsureStyle must run first, which OnGUI does
    /// before any drawing.
    /// </summary>
    private void EnsureComic()
    {
        if (comicTexture != null)
            return;
        comicTexture = new Texture2D(64, 32, TextureFormat.RGBA32, false);
        comicTexture.wrapMode = TextureWrapMode.Clamp;
        comicTexture.filterMode = FilterMode.Point;
        Color[] pixels = new Color[64 * 32];
        for (int y = 0; y < 32; y++)
        for (int x = 0; x < 64; x++)
        {
            // Pixel centres are mapped to -1..1 on both axes. The texture is twice as wide as it
            // is tall, so the unit circle in these coordinates is a 64 by 32 ellipse.
            float dx = ((x + 0.5f) - 32f) / 32f;
            float dy = ((y + 0.5f) - 16f) / 16f;
            float angle = Mathf.Atan2(dy, dx);
            float distance = Mathf.Sqrt(dx * dx + dy * dy);
            // Eleven spikes around the rim: the cosine is remapped to 0..1 and cubed so the points
            // are narrow. The limit then spans about 0.665 to 0.975, and the five-lobe sine makes
            // the spikes uneven.
            float spikes = Mathf.Pow((Mathf.Cos(angle * 11f + 0.4f) + 1f) * 0.5f, 3f);
            float limit = 0.7f + 0.24f * spikes + 0.035f * Mathf.Sin(angle * 5f);
            pixels[y * 64 + x] = new Color(
                1f,
                1f,
                1f,
                distance <= limit ? 1f : 0f
            );
        }
        comicTexture.SetPixels(pixels);
        comicTexture.Apply();
        // Each of the twelve frames reuses the mask. Transparent pixels keep the array's default
        // clear colour, rim pixels become a dark outline, and interior pixels get a hue gradient
        // plus a bright diagonal band.
        hologramFrames = new Texture2D[12];
        for (int frame = 0; frame < hologramFrames.Length; frame++)
        {
            Color[] hologram = new Color[pixels.Length];
            for (int y = 0; y < 32; y++)
            for (int x = 0; x < 64; x++)
            {
                int i = y * 64 + x;
                if (pixels[i].a == 0f)
                    continue;
                // Short-circuiting on the texture border keeps the neighbour reads at i-1, i+1,
                // i-64 and i+64 inside the array.
                bool edge =
                    x == 0
                    || y == 0
                    || x == 63
                    || y == 31
                    || pixels[i - 1].a == 0f
                    || pixels[i + 1].a == 0f
                    || pixels[i - 64].a == 0f
                    || pixels[i + 64].a == 0f;
                // The scan value slides across the texture as the frame grows, completing one pass
                // in twelve frames. line peaks at 1 where scan is 0.5 and is zero once scan is
                // more than 1/9 away, which gives a thin white stripe.
                float scan = Mathf.Repeat(
                    (x / 64f) + (y / 48f) - (frame / 12f),
                    1f
                );
                Color neon = Color.HSVToRGB(
                    Mathf.Repeat((x / 90f) + (y / 60f) + frame / 12f, 1f),
                    0.48f,
                    0.86f
                );
                float line = Mathf.Pow(Mathf.Max(0f, 1f - Mathf.Abs(scan - 0.5f) * 9f), 2f);
                hologram[i] = edge
                    ? new Color(0.08f, 0.1f, 0.15f, 1f)
                    : Color.Lerp(neon, Color.white, line * 0.9f);
            }
            Texture2D texture = new Texture2D(
                64,
                32,
                TextureFormat.RGBA32,
                false
            );
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Point;
            texture.SetPixels(hologram);
            // The second argument drops the CPU-side pixel copy after upload; these frames are
            // only drawn, never read back.
            texture.Apply(false, true);
            hologramFrames[frame] = texture;
        }
        // Bold-italic centred copies. Font and size are reassigned on every draw in
        // DrawComicStagger, because the font of style can change.
        comicLabel = new GUIStyle(style);
        comicLabel.fontStyle = FontStyle.BoldAndItalic;
        comicLabel.alignment = TextAnchor.MiddleCenter;
        comicOutline = new GUIStyle(comicLabel);
    }

    /// <summary>
    /// Draws one STAGGERED banner centred on (x, y): a hologram frame behind outlined rainbow text,
    /// scaled to 60 percent and tilted about that point. GUI.matrix and GUI.color are restored in
    /// the finally block, so the next splash starts from the caller's state even if drawing throws.
    /// </summary>
    private void DrawComicStagger(
        float x,
        float y,
        string text,
        float age,
        float pop,
        float fade
    )
    {
        EnsureComic();
        Matrix4x4 oldMatrix = GUI.matrix;
        Color oldColor = GUI.color;
        try
        {
            // The incoming alpha is tripled and capped. The banner therefore holds at 0.9 opacity
            // until alpha falls below one third, and fades out only over that last stretch.
            fade = 0.9f * Mathf.Clamp01(fade * 3f);
            Vector2 pivot = new Vector2(x, y);
            GUIUtility.ScaleAroundPivot(new Vector2(0.6f, 0.6f), pivot);
            // Decaying wobble: a size swing of up to 14 percent that has mostly died away after
            // about a third of a second.
            float impact =
                1f + 0.14f * Mathf.Sin(age * 23f) * Mathf.Exp(-age * 9f);
            comicLabel.font = style.font;
            comicLabel.fontSize = Mathf.RoundToInt(
                fontSize.Value * 1.1f * pop * impact
            );
            comicOutline.font = comicLabel.font;
            comicOutline.fontSize = comicLabel.fontSize;
            Vector2 textSize = comicLabel.CalcSize(new GUIContent(text));
            float width = textSize.x + 48f * pop;
            float height = textSize.y + 40f * pop;
            // Tilt of -8 degrees, plus a brief three-degree shake that decays like the size
            // wobble.
            GUIUtility.RotateAroundPivot(
                -8f + 3f * Mathf.Sin(age * 19f) * Mathf.Exp(-age * 7f),
                pivot
            );
            Color bright = StaggerColor(age, fade);
            GUI.color = new Color(1f, 1f, 1f, fade);
            // The frame index advances twelve times a second and wraps around the twelve frames.
            int frame = (int)(age * 12f) % hologramFrames.Length;
            GUI.DrawTexture(
                new Rect(x - width * 0.5f, y - height * 0.5f, width, height),
                hologramFrames[frame]
            );
            Rect textRect = new Rect(
                x - textSize.x * 0.5f - 5f,
                y - textSize.y * 0.5f - 4f,
                textSize.x + 10f,
                textSize.y + 8f
            );
            GUI.color = Color.white;
            comicOutline.normal.textColor = new Color(0f, 0f, 0f, fade);
            // Eight black copies offset by 2 pixels in every direction form the outline; the
            // coloured label is drawn last, on top.
            for (int oy = -1; oy <= 1; oy++)
            for (int ox = -1; ox <= 1; ox++)
                if (ox != 0 || oy != 0)
                    GUI.Label(
                        new Rect(
                            textRect.x + ox * 2,
                            textRect.y + oy * 2,
                            textRect.width,
                            textRect.height
                        ),
                        text,
                        comicOutline
                    );
            comicLabel.normal.textColor = bright;
            GUI.Label(textRect, text, comicLabel);
        }
        finally
        {
            GUI.matrix = oldMatrix;
            GUI.color = oldColor;
        }
    }

    /// <summary>
    /// Binds the enemy splat toggle before hooking Character.Damage, so EnemyContactHit can read
    /// enemyHits from the first patched call.
    /// </summary>
    private void PatchEnemyHits()
    {
        enemyHits = Config.Bind(
            "Display",
            "Enemy Damage Splats",
            true,
            "Replace nearby hostile-creature damage numbers with smaller desaturated, color-coded splats and healing hearts. Includes replicated damage from multiplayer."
        );
        harmony.Patch(
            AccessTools.Method(typeof(Character), nameof(Character.Damage)),
            prefix: new HarmonyMethod(
                typeof(SagaHitsPro),
                nameof(EnemyContactHit)
            )
        );
    }

    /// <summary>
    /// Harmony prefix on Character.Damage that records where a hostile, untamed creature was hit,
    /// without changing the hit. Contacts are kept only while display and enemy splats are enabled
    /// and a local player exists. At 64 stored contacts, the oldest is dropped before the new one
    /// is added.
    /// </summary>
    private static void EnemyContactHit(Character __instance, HitData __0)
    {
        if (
            instance == null
            || !instance.show.Value
            || !instance.enemyHits.Value
            || Player.m_localPlayer == null
            || __0 == null
            || __instance.IsPlayer()
            || __instance.IsTamed()
            || !BaseAI.IsEnemy(Player.m_localPlayer, __instance)
        )
            return;
        if (instance.enemyContacts.Count >= 64)
            instance.enemyContacts.RemoveAt(0);
        instance.enemyContacts.Add(
            new EnemyContact
            {
                Target = __instance,
                Point = __0.m_point,
                Time = Time.unscaledTime,
                Critical = __instance.IsStaggering(),
                Poison = __0.m_damage.m_poison > 0f,
            }
        );
    }

    /// <summary>
    /// Tries to take over a native damage or heal number near the local player and show it as an
    /// enemy splat. It returns true when it did, which NativeText turns into skipping the game's
    /// text. Only the five listed text types, positive finite numbers and points within 75 metres
    /// qualify. A recent contact within 0.4 metres supplies the target, poison and critical flags;
    /// otherwise the nearest hostile creature whose collider lies within 0.8 metres of the point is
    /// used.
    /// </summary>
    private bool EnemyText(
        DamageText.TextType type,
        Vector3 point,
        string text
    )
    {
        if (
            !enemyHits.Value
            || Player.m_localPlayer == null
            || (
                type != DamageText.TextType.Normal
                && type != DamageText.TextType.Resistant
                && type != DamageText.TextType.Weak
                && type != DamageText.TextType.Bonus
                && type != DamageText.TextType.Heal
            )
        )
            return false;
        float amount;
        if (
            !float.TryParse(
                text,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out amount
            )
            || amount <= 0f
            || float.IsNaN(amount)
            || float.IsInfinity(amount)
        )
            return false;
        // Comparing against 75 squared avoids a square root.
        if (
            Vector3.SqrMagnitude(
                point - Player.m_localPlayer.transform.position
            ) > 75f * 75f
        )
            return false;
        Character target = null;
        bool matched = false;
        bool poison = false;
        bool critical = false;
        bool healing = type == DamageText.TextType.Heal;
        // Walks from newest to oldest, so removing by index is safe and the most recent matching
        // contact wins. Expired contacts are removed along the way, even after a match and for
        // heal text.
        for (int i = enemyContacts.Count - 1; i >= 0; i--)
        {
            EnemyContact contact = enemyContacts[i];
            if (Time.unscaledTime - contact.Time > 2.5f)
                enemyContacts.RemoveAt(i);
            else if (
                !healing
                && !matched
                && Vector3.SqrMagnitude(contact.Point - point) < 0.16f
            )
            {
                target = contact.Target;
                poison = contact.Poison;
                critical = contact.Critical;
                matched = true;
                enemyContacts.RemoveAt(i);
            }
        }
        // Fallback search, also used for all heal text, since heals never take a contact. A
        // creature is tested only when its centre lies within its height plus 2 metres, and then
        // by the closest point on its enabled collider.
        if (!matched)
        {
            float best = 0.64f;
            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (
                    candidate == null
                    || candidate.IsPlayer()
                    || candidate.IsTamed()
                    || !BaseAI.IsEnemy(Player.m_localPlayer, candidate)
                )
                    continue;
                float reach = candidate.GetHeight() + 2f;
                if (
                    Vector3.SqrMagnitude(candidate.GetCenterPoint() - point)
                    > reach * reach
                )
                    continue;
                Collider collider = candidate.GetCollider();
                if (collider == null || !collider.enabled)
                    continue;
                float radius =
                    (
                        collider.ClosestPoint(point) - point
                    ).sqrMagnitude;
                if (radius < best)
                {
                    best = radius;
                    target = candidate;
                }
            }
            matched = target != null;
            // Without a contact, a hit on a staggering creature counts as critical unless a
            // STAGGERED splash was recorded for it within the last 0.15 seconds. Example: with a
            // stagger splash at t=10.00, text at t=10.10 is not critical, but text at t=10.30 is.
            if (matched && !healing && target.IsStaggering())
                critical =
                    !staggerTimes.TryGetValue(target, out float staggeredAt)
                    || Time.unscaledTime - staggeredAt > 0.15f;
        }
        if (!matched)
            return false;
        // The splash is placed 0.35 metres above the target's centre. It uses kind 6 for heals, 7
        // for poison and 5 otherwise, and heals are never critical.
        Add(
            amount,
            target != null
                ? target.GetCenterPoint() + Vector3.up * 0.35f
                : point,
            healing ? 6
            : poison ? 7
            : 5,
            target,
            healing ? false : critical
        );
        return true;
    }

    /// <summary>
    /// Binds the stagger toggle and adds a postfix to the animation trigger RPC, so banners come
    /// from the synced trigger on every client that receives it.
    /// </summary>
    private void PatchStagger()
    {
        showStaggers = Config.Bind(
            "Display",
            "Enemy Stagger Splats",
            true,
            "Rainbow STAGGERED splat for nearby hostile creatures when the replicated stagger animation begins."
        );
        harmony.Patch(
            AccessTools.Method(
                typeof(ZSyncAnimation),
                "RPC_SetTrigger"
            ),
            postfix: new HarmonyMethod(
                typeof(SagaHitsPro),
                nameof(AfterAnimationTrigger)
            )
        );
    }

    /// <summary>
    /// Postfix on the animation trigger RPC, where __1 is the trigger name. Only "stagger" on a
    /// living hostile creature within 75 metres and inside the camera view adds a banner. Repeats
    /// for the same creature within 0.35 seconds are dropped, and at 32 splashes the oldest is
    /// evicted.
    /// </summary>
    private static void AfterAnimationTrigger(
        ZSyncAnimation __instance,
        string __1
    )
    {
        if (
            __1 != "stagger"
            || instance == null
            || !instance.show.Value
            || !instance.showStaggers.Value
            || Player.m_localPlayer == null
        )
            return;
        Character target =
            __instance.GetComponentInParent<Character>();
        if (
            target == null
            || target.IsPlayer()
            || target.IsDead()
            || !BaseAI.IsEnemy(Player.m_localPlayer, target)
        )
            return;
        if (
            Vector3.SqrMagnitude(
                target.transform.position
                - Player.m_localPlayer.transform.position
            ) > 75f * 75f
        )
            return;
        Camera camera = Camera.main;
        if (camera == null)
            return;
        // Viewport coordinates run 0..1 across the screen, and z is positive only in front of the
        // camera, so anything off screen or behind it is ignored.
        Vector3 screen = camera.WorldToViewportPoint(
            target.GetCenterPoint()
        );
        if (
            screen.z <= 0f
            || screen.x < 0f
            || screen.x > 1f
            || screen.y < 0f
            || screen.y > 1f
        )
            return;
        // A new local player invalidates the old splashes and stagger times.
        if (instance.owner != Player.m_localPlayer)
        {
            instance.splashes.Clear();
            instance.staggerTimes.Clear();
            instance.owner = Player.m_localPlayer;
        }
        if (
            instance.staggerTimes.TryGetValue(target, out float previous)
            && Time.unscaledTime - previous < 0.35f
        )
            return;
        // Recorded before the banner is added; EnemyText reads this time to decide whether the
        // damage that follows is critical.
        instance.staggerTimes[target] = Time.unscaledTime;
        if (instance.splashes.Count >= 32)
            instance.splashes.RemoveAt(0);
        instance.splashes.Add(
            new Splash
            {
                Position = target.GetCenterPoint(),
                Born = Time.unscaledTime,
                Lane = 0f,
                Kind = 4,
                Text = "STAGGERED!",
                Follow = target,
            }
        );
    }

    /// <summary>
    /// Collects expired or destroyed keys first and removes them afterwards, because removing
    /// during enumeration would throw. Destroyed Unity objects compare equal to null, which is how
    /// removed characters are caught.
    /// </summary>
    private void PruneStaggers()
    {
        oldStaggers.Clear();
        foreach (
            KeyValuePair<Character, float> pair in staggerTimes
        )
            if (
                pair.Key == null
                || Time.unscaledTime - pair.Value > 5f
            )
                oldStaggers.Add(pair.Key);
        foreach (Character stale in oldStaggers)
            staggerTimes.Remove(stale);
    }

    /// <summary>
    /// Tests a point in texture space (0..1 each way) against the implicit heart curve (x²+y²−1)³ −
    /// x²y³ ≤ 0, stretched by 2.7 and centred at (0.5, 0.46). Example: the centre gives −1 and is
    /// inside, while (0, 0) maps to about (−1.35, −1.24), gives about 16.7 and is outside.
    /// </summary>
    private static bool InsideHeart(float x, float y)
    {
        float nx = (x - 0.5f) * 2.7f;
        float ny = (y - 0.46f) * 2.7f;
        float horizon = nx * nx + ny * ny - 1f;
        return horizon * horizon * horizon - nx * nx * ny * ny * ny
            <= 0f;
    }

    /// <summary>
    /// Draws the healing heart once, then a desaturated copy for enemies. An inside pixel becomes a
    /// bright green rim if any neighbour 2.5 pixels away falls outside; otherwise it is dark green
    /// fill that brightens toward the top. An outside pixel with a neighbour inside becomes black,
    /// which gives a thin two-tone border.
    /// </summary>
    private void EnsureHeart()
    {
        if (heartTexture != null)
            return;
        const int size = 96;
        heartTexture = new Texture2D(
            size,
            size,
            TextureFormat.RGBA32,
            false
        );
        heartTexture.wrapMode = TextureWrapMode.Clamp;
        heartTexture.filterMode = FilterMode.Bilinear;
        Color[] pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            float u = (x + 0.5f) / size;
            float v = (y + 0.5f) / size;
            float offset = 2.5f / size;
            bool inside = InsideHeart(u, v);
            bool border =
                !InsideHeart(u - offset, v)
                || !InsideHeart(u + offset, v)
                || !InsideHeart(u, v - offset)
                || !InsideHeart(u, v + offset);
            bool outerBorder =
                InsideHeart(u - offset, v)
                || InsideHeart(u + offset, v)
                || InsideHeart(u, v - offset)
                || InsideHeart(u, v + offset);
            pixels[y * size + x] = inside
                ? border
                    ? new Color(0.12f, 0.9f, 0.25f, 1f)
                    : new Color(0.025f, 0.27f + 0.12f * v, 0.055f, 0.95f)
                : outerBorder
                    ? new Color(0f, 0f, 0f, 0.95f)
                    : Color.clear;
        }
        heartTexture.SetPixels(pixels);
        heartTexture.Apply();
        enemyHeartTexture = new Texture2D(
            size,
            size,
            TextureFormat.RGBA32,
            false
        );
        enemyHeartTexture.wrapMode = TextureWrapMode.Clamp;
        enemyHeartTexture.filterMode = FilterMode.Bilinear;
        // Reuses the pixel array: each colour keeps its alpha and is blended 40 percent toward the
        // original from its grayscale, so enemy hearts stay a muted green.
        for (int i = 0; i < pixels.Length; i++)
        {
            Color color = pixels[i];
            float gray = color.grayscale;
            pixels[i] = Color.Lerp(
                new Color(gray, gray, gray, color.a),
                color,
                0.4f
            );
        }
        enemyHeartTexture.SetPixels(pixels);
        enemyHeartTexture.Apply();
    }

    /// <summary>
    /// Hue steps eight times a second in sevenths, so the colour jumps through seven fixed hues
    /// every 0.875 seconds rather than sliding. Example: age 0.5 gives floor(4)/7, about 0.571.
    /// </summary>
    private static Color StaggerColor(float age, float alpha)
    {
        Color color = Color.HSVToRGB(
            Mathf.Repeat(Mathf.Floor(age * 8f) / 7f, 1f),
            0.85f,
            1f
        );
        color.a = alpha;
        return color;
    }

    private void DrawStaggerBurst(
        float x,
        float y,
        Vector2 textSize,
        float age,
        float pop,
        float fade
    )
    {
        Color core = StaggerColor(age, fade);
        GUI.color = new Color(core.r, core.g, core.b, fade * 0.85f);
        float width = textSize.x + 44f * pop;
        float height = textSize.y + 38f * pop;
        GUI.DrawTexture(
            new Rect(
                x - width * 0.5f,
                y - height * 0.5f,
                width,
                height
            ),
            burstTexture
        );
        float spread = Mathf.Clamp01(age / 0.32f);
        float sparkFade = fade
            * Mathf.Clamp01(1f - age / 0.65f);
        for (int i = 0; i < 8; i++)
        {
            float angle = i * Mathf.PI * 0.25f;
            float sx = Mathf.Cos(angle)
                * (textSize.x * 0.5f + 10f + spread * 24f);
            float sy = Mathf.Sin(angle)
                * (textSize.y * 0.5f + 8f + spread * 19f);
            Color sparkColor = Color.HSVToRGB(
                Mathf.Repeat(age * 0.8f + i / 8f, 1f),
                0.85f,
                1f
            );
            sparkColor.a = sparkFade;
            GUI.color = sparkColor;
            float size = (i % 2 == 0 ? 10 : 7) * pop;
            GUI.DrawTexture(
                new Rect(
                    x + sx - size * 0.5f,
                    y + sy - size * 0.5f,
                    size,
                    size
                ),
                burstTexture
            );
        }
    }

    /// <summary>
    /// Binds a float setting limited to [min, max] through an AcceptableValueRange, so values
    /// outside that range are not accepted.
    /// </summary>
    private ConfigEntry<float> Slider(
        string section,
        string key,
        float value,
        float min,
        float max,
        string help
    )
    {
        return Config.Bind(
            section,
            key,
            value,
            new ConfigDescription(
                help,
                new AcceptableValueRange<float>(min, max)
            )
        );
    }

    /// <summary>
    /// Binds the size, motion, colour and preview settings read by OnGUI and UpdatePreview. Awake
    /// calls it before any patch, so every entry exists before a callback can read it.
    /// </summary>
    private void BindHitOptions()
    {
        normalMin = Slider(
            "Normal Splats",
            "Minimum Size",
            0.55f,
            0.25f,
            3f,
            "Minimum whole-splat scale. 1 is the original 68 by 56 pixel backdrop; numbers fit inside it. Reversed minimum/maximum values are sorted at runtime."
        );
        normalMax = Slider(
            "Normal Splats",
            "Maximum Size",
            1f,
            0.25f,
            3f,
            "Maximum whole-splat scale, including the impact pop. Larger damage grows toward this cap."
        );
        critMin = Slider(
            "Critical Splats",
            "Minimum Size",
            0.65f,
            0.25f,
            3f,
            "Minimum critical splat scale, before the critical Size Multiplier. Reversed minimum/maximum values are sorted at runtime."
        );
        critMax = Slider(
            "Critical Splats",
            "Maximum Size",
            1.18f,
            0.25f,
            3f,
            "Maximum critical splat scale, including the impact pop, before Size Multiplier."
        );
        critSize = Slider(
            "Critical Splats",
            "Size Multiplier",
            1f,
            0.5f,
            2f,
            "Enlarge or shrink all critical splats, multiplying both size limits. Updates live."
        );
        critPop = Slider(
            "Critical Splats",
            "Impact Pop",
            0.28f,
            0f,
            1f,
            "Initial expansion strength; the selected maximum size still caps the result."
        );
        critShake = Slider(
            "Critical Splats",
            "Shake Strength",
            4f,
            0f,
            12f,
            "Initial shake in screen pixels; 0 disables it. Incoming crits use 75 percent of this amount."
        );
        critRise = Slider(
            "Critical Splats",
            "Rise Distance",
            110f,
            20f,
            250f,
            "How far critical hits rise straight up the target center in screen pixels."
        );
        fountain = Config.Bind(
            "Motion",
            "Fountain Normal Hits",
            true,
            "Normal damage and blocked-zero splats alternate left/right per target and follow an arc. Critical hits rise up the center. Healing hearts and STAGGERED keep their existing motion."
        );
        fountainWidth = Slider(
            "Motion",
            "Fountain Spread",
            70f,
            0f,
            220f,
            "Horizontal travel on each side, in screen pixels."
        );
        fountainHeight = Slider(
            "Motion",
            "Fountain Arc Height",
            65f,
            10f,
            180f,
            "Upward height of the normal-hit arc in screen pixels."
        );
        fountainDrop = Slider(
            "Motion",
            "Fountain End Drop",
            25f,
            0f,
            150f,
            "How far below the launch point a normal hit finishes as it fades."
        );
        ownDamage = Config.Bind(
            "Colors",
            "Your Damage",
            new Color(1f, 0.08f, 0.055f, 1f),
            "Normal damage taken by your character: text and splat tint."
        );
        enemyDamage = Config.Bind(
            "Colors",
            "Enemy Damage",
            new Color(0.78f, 0.47f, 0.45f, 1f),
            "Normal damage shown on enemies: text and splat tint."
        );
        ownCrit = Config.Bind(
            "Colors",
            "Your Critical Damage",
            new Color(1f, 0.55f, 0.04f, 1f),
            "Incoming damage while your character is staggered. This visual classification does not change game damage."
        );
        enemyCrit = Config.Bind(
            "Colors",
            "Enemy Critical Damage",
            new Color(1f, 0.95f, 0.08f, 1f),
            "Critical/stagger damage shown on enemies; defaults to vivid yellow."
        );
        ownPoison = Config.Bind(
            "Colors",
            "Your Poison Damage",
            new Color(0.35f, 1f, 0.07f, 1f),
            "Poison damage on your character."
        );
        enemyPoison = Config.Bind(
            "Colors",
            "Enemy Poison Damage",
            new Color(0.51f, 0.76f, 0.54f, 1f),
            "Poison damage on enemies."
        );
        blockedColor = Config.Bind(
            "Colors",
            "Blocked Zero",
            new Color(0.15f, 0.72f, 1f, 1f),
            "Zero-damage blocked splats."
        );
        ownHealText = Config.Bind(
            "Colors",
            "Your Healing Text",
            new Color(0.18f, 1f, 0.25f, 1f),
            "Numbers inside your healing hearts. Heart artwork remains green."
        );
        enemyHealText = Config.Bind(
            "Colors",
            "Enemy Healing Text",
            new Color(0.51f, 0.76f, 0.54f, 1f),
            "Numbers inside enemy healing hearts. Heart artwork remains muted green."
        );
        previewSamples = Config.Bind(
            "Preview",
            "Show Samples While F1 Is Open",
            false,
            "Cycle normal/critical incoming and enemy samples while configuration is open in a loaded game. Visual only: no damage, XP, or combat reports. Samples clear when you close F1 or disable this."
        );
    }

    /// <summary>
    /// Kinds that get a fountain side in Add: own damage and poison, enemy damage and poison, and
    /// blocked zero. Heals, stamina loss and stagger banners don't.
    /// </summary>
    private static bool IsDamageKind(int kind)
    {
        return kind == 0
            || kind == 1
            || kind == 5
            || kind == 7
            || kind == 8;
    }

    /// <summary>
    /// Picks the tint for text and backdrop and multiplies its alpha by fade. Blocked zero takes
    /// priority over critical, critical comes next, and the remaining kinds map to their own
    /// colours, with the final branch catching whatever is left. A blocked splash counts as own
    /// only when it follows the local player.
    /// </summary>
    private Color SplatColor(Splash splash, float fade)
    {
        bool own =
            splash.Kind == 0
            || splash.Kind == 1
            || (
                splash.Kind == 8
                && splash.Follow == Player.m_localPlayer
            );
        Color color =
            splash.Kind == 8
                ? blockedColor.Value
            : splash.Critical
                ? own
                    ? ownCrit.Value
                    : enemyCrit.Value
            : splash.Kind == 0
                ? ownDamage.Value
            : splash.Kind == 1
                ? ownPoison.Value
            : splash.Kind == 5
                ? enemyDamage.Value
            : splash.Kind == 7
                ? enemyPoison.Value
            : splash.Kind == 2
                ? ownHealText.Value
                : enemyHealText.Value;
        color.a *= fade;
        return color;
    }

    /// <summary>
    /// Adds a sample splash every 0.65 seconds while previewing is enabled and the configuration
    /// screen is open; otherwise it removes all samples. The six phases cycle own 12, own 40 and
    /// own critical 80, then the same three as enemy kind 5. No sample is added while 32 splashes
    /// exist.
    /// </summary>
    private void UpdatePreview()
    {
        if (!previewSamples.Value || !SagaConfigPreview.Open)
        {
            splashes.RemoveAll(s => s.Preview);
            nextPreview = 0f;
            return;
        }
        if (Time.unscaledTime < nextPreview || splashes.Count >= 32)
            return;
        nextPreview = Time.unscaledTime + 0.65f;
        int phase = previewSequence++ % 6;
        bool critical = phase == 2 || phase == 5;
        int kind = phase < 3 ? 0 : 5;
        float cycleAmount = critical ? 80f : phase % 3 == 0 ? 12f : 40f;
        // Two fixed keys at the bottom of the int range stand in for a target's instance ID: one
        // for the own samples and one for the enemy samples, so each stream alternates its own
        // fountain sides.
        splashes.Add(
            new Splash
            {
                Born = Time.unscaledTime,
                Kind = kind,
                Amount = cycleAmount,
                Critical = critical,
                Preview = true,
                FountainSide = fountainLanes.Next(
                    kind == 0 ? int.MinValue : int.MinValue + 1,
                    Time.unscaledTime,
                    critical
                ),
                Text = (kind == 0 ? "-" : "")
                    + cycleAmount.ToString("0"),
            }
        );
    }

    /// <summary>
    /// Sets instance first, creates the four layout groups, binds the settings and then installs
    /// the patches, so every setting is bound before its readers are patched in. The food patch
    /// pairs BeforeFood and AfterFood around UpdateFood.
    /// </summary>
    private void Awake()
    {
        instance = this;
        personalLayout = new SagaEffectLayout(
            Config,
            "Your Hits Layout"
        );
        enemyLayout = new SagaEffectLayout(
            Config,
            "Enemy Hits Layout"
        );
        healingLayout = new SagaEffectLayout(
            Config,
            "Healing Layout"
        );
        staggerLayout = new SagaEffectLayout(
            Config,
            "Stagger Layout"
        );
        show = Config.Bind(
            "Display",
            "Enabled",
            true,
            "Show damage taken as red hitsplats rising from your character."
        );
        burst = Config.Bind(
            "Display",
            "Burst Backdrop",
            true,
            "Dark-red jagged hitsplat behind the outlined red number."
        );
        duration = Config.Bind(
            "Display",
            "Duration",
            1.6f,
            new ConfigDescription(
                "Seconds before a hitsplat fades out.",
                new AcceptableValueRange<float>(0.5f, 4f)
            )
        );
        rise = Config.Bind(
            "Display",
            "Rise",
            85f,
            new ConfigDescription(
                "How many screen pixels the damage number rises.",
                new AcceptableValueRange<float>(20f, 180f)
            )
        );
        fontSize = Config.Bind(
            "Display",
            "Font Size",
            28,
            new ConfigDescription(
                "Damage number size.",
                new AcceptableValueRange<int>(16, 48)
            )
        );
        maxHeartHeal = Config.Bind(
            "Display",
            "Healing Amount For Maximum Heart",
            30f,
            new ConfigDescription(
                "Actual HP restored at which the healing heart reaches its previous full size. Smaller heals use smaller hearts.",
                new AcceptableValueRange<float>(1f, 500f)
            )
        );
        maxSplatDamage = Config.Bind(
            "Display",
            "Damage For Maximum Splat",
            100f,
            new ConfigDescription(
                "Damage at which splats reach the configured maximum size. Normal and critical size limits are configured separately.",
                new AcceptableValueRange<float>(1f, 2000f)
            )
        );
        BindHitOptions();

        // PatchStagger and PatchEnemyHits both use this Harmony instance, so it has to exist
        // before they run.
        harmony = new Harmony("local.daltelix.sagahits");
        PatchStagger();
        PatchEnemyHits();
        // The prefix captures health before damage. A finalizer rather than a postfix pops the
        // capture from captures even when ApplyDamage throws.
        harmony.Patch(
            AccessTools.Method(typeof(Character), "ApplyDamage"),
            prefix: new HarmonyMethod(
                typeof(SagaHitsPro),
                nameof(BeforeDamage)
            ),
            finalizer: new HarmonyMethod(typeof(SagaHitsPro), nameof(AfterDamage))
        );
        harmony.Patch(
            AccessTools.Method(typeof(Character), "RPC_Heal"),
            prefix: new HarmonyMethod(typeof(SagaHitsPro), nameof(BeforeHeal)),
            finalizer: new HarmonyMethod(typeof(SagaHitsPro), nameof(AfterHeal))
        );
        // NativeText decides whether the game's own floating text is drawn.
        harmony.Patch(
            AccessTools.Method(
                typeof(DamageText),
                "AddInworldText"
            ),
            prefix: new HarmonyMethod(typeof(SagaHitsPro), nameof(NativeText))
        );
        harmony.Patch(AccessTools.Method(typeof(Player), "UpdateFood"), prefix: new HarmonyMethod(typeof(SagaHitsPro), nameof(BeforeFood)), postfix: new HarmonyMethod(typeof(SagaHitsPro), nameof(AfterFood)));
        Logger.LogInfo(
            "SagaHitsPro enabled: actual local-player HP loss, red outlined hitsplats."
        );
    }

    /// <summary>
    /// Prefix on ApplyDamage, for the local player only. It stores health before the hit, a point
    /// 0.35 metres above the centre, poison when the hit carries poison damage, and critical when
    /// the player is staggering and the hit has an attacker. The capture is pushed onto captures
    /// for AfterDamage; other characters get a null state.
    /// </summary>
    private static void BeforeDamage(
        Character __instance,
        HitData __0,
        out Capture __state
    )
    {
        __state = null;
        if (
            instance == null
            || !instance.show.Value
            || Player.m_localPlayer == null
            || __instance != Player.m_localPlayer
        )
            return;
        __state = new Capture
        {
            Target = __instance,
            Before = Mathf.Max(
                0f,
                __instance.GetHealth()
            ),
            Position = __instance.GetCenterPoint()
                + Vector3.up * 0.35f,
            Critical = __instance.IsStaggering()
                && __0 != null
                && __0.GetAttacker() != null,
            Poison = __0 != null && __0.m_damage.m_poison > 0f,
        };
        captures.Add(__state);
    }

    /// <summary>
    /// Finalizer for ApplyDamage: pops this call's capture, measures the health actually lost and
    /// shows only the part nested calls haven't shown, crediting this damage to the newest
    /// remaining capture for the same target. Example: the outer call starts at 100 HP, a nested
    /// call drops 10 and shows 10 while crediting the outer, and the outer ends at 80; its loss of
    /// 20 minus the nested 10 shows 10. The original exception is returned unchanged, and failures
    /// in the visual are only logged at debug level.
    /// </summary>
    private static Exception AfterDamage(
        Exception __exception,
        Capture __state
    )
    {
        if (__state == null)
            return __exception;
        // Popped before any other check, so the stack stays balanced on every path.
        captures.Remove(__state);
        if (__exception != null || instance == null || __state.Target == null)
            return __exception;
        try
        {
            // Health after the call, clamped at zero, is subtracted from the stored value; a rise
            // in health counts as zero damage.
            float damage = Mathf.Max(
                0f,
                __state.Before - (
                    __state.Target == null
                        ? 0f
                        : Mathf.Max(0f, __state.Target.GetHealth())
                )
            );
            for (int i = captures.Count - 1; i >= 0; i--)
            {
                if (captures[i].Target == __state.Target)
                {
                    captures[i].Nested += damage;
                    break;
                }
            }
            // Only damage beyond what nested calls showed is added; tiny, NaN and infinite results
            // are skipped.
            float extra = Mathf.Max(0f, damage - __state.Nested);
            if (
                extra > 0.0001f
                && !float.IsNaN(extra)
                && !float.IsInfinity(extra)
            )
                instance.Add(
                    extra,
                    __state.Position,
                    __state.Poison ? 1 : 0,
                    __state.Target,
                    __state.Critical
                );
        }
        catch
        {
            instance.Logger.LogDebug(
                "Skipped an unavailable damage visual."
            );
        }
        return __exception;
    }

    /// <summary>
    /// Central way to queue a splash: it resets on a player change, evicts at 32 entries, assigns a
    /// side lane and a fountain side, and formats the text. When the list is full, the oldest
    /// enemy-side entry (kind 5 or higher) goes first. If there is none, an incoming enemy-side
    /// splash is dropped, while any other splash replaces the oldest entry.
    /// </summary>
    private void Add(
        float damage,
        Vector3 position,
        int kind,
        Character follow = null,
        bool critical = false
    )
    {
        // A new local player starts with an empty list, fresh fountain sides and no stamina
        // remainder.
        if (owner != Player.m_localPlayer)
        {
            splashes.Clear();
            fountainLanes.Clear();
            pendingStaminaLoss = 0f;
            owner = Player.m_localPlayer;
        }
        if (splashes.Count >= 32)
        {
            int removable = splashes.FindIndex(s => s.Kind >= 5);
            if (removable < 0 && kind >= 5)
                return;
            splashes.RemoveAt(removable >= 0 ? removable : 0);
        }
        // Own damage and poison cycle three lanes, other kinds five. Counter 0 gives lane 0, 1
        // gives -1, 2 gives 1, 3 gives -2 and 4 gives 2, so consecutive numbers alternate sides.
        // The counter is shared by all kinds.
        int sequence = this.sequence++ % (kind < 2 ? 3 : 5);
        float lane = sequence == 0
            ? 0
            : (sequence % 2 == 1 ? -1 : 1) * ((sequence + 1) / 2);
        // Fountain sides are tracked per target by instance ID. Own kinds fall back to the local
        // player, and 0 is used when there is no target.
        Character motionTarget = follow != null
            ? follow
            : kind < 2 ? Player.m_localPlayer : null;
        int fountainSide = IsDamageKind(kind)
            ? fountainLanes.Next(
                motionTarget != null
                    ? motionTarget.GetInstanceID()
                    : 0,
                Time.unscaledTime,
                critical
            )
            : 0;

        // The text is "0" for blocked, "+" for heals, "-" for other kinds below 5, and unsigned
        // for enemy kinds. Amounts under 1 show one decimal with a floor of 0.1, others up to one
        // decimal: 0.04 gives "0.1", 12.34 gives "12.3", 40 gives "40". Kind 3 appends " max
        // stamina".
        splashes.Add(
            new Splash
            {
                FountainSide = fountainSide,
                Position = position,
                Born = Time.unscaledTime,
                Lane = lane,
                Kind = kind,
                Amount = damage,
                Critical = critical,
                Follow = follow != null
                    ? follow
                    : kind < 2 ? Player.m_localPlayer : null,
                Text = kind == 8
                    ? "0"
                    : (
                        kind == 2 || kind == 6 ? "+"
                        : kind < 5 ? "-" : ""
                    )
                    + (
                        damage < 1
                            ? Mathf.Max(
                                0.1f,
                                damage
                            ).ToString(
                                "0.0",
                                CultureInfo.InvariantCulture
                            )
                            : damage.ToString(
                                "0.#",
                                CultureInfo.InvariantCulture
                            )
                    )
                    + (kind == 3 ? " max stamina" : ""),
            }
        );
    }

    /// <summary>
    /// Sums the stamina of every food the player currently has.
    /// </summary>
    private static float FoodStamina(Player player)
    {
        float total = 0f;
        foreach (Player.Food food in player.GetFoods())
            total += food.m_stamina;
        return total;
    }

    /// <summary>
    /// Prefix on UpdateFood for the living local player; the call is ignored when its second
    /// argument is true. It snapshots maximum stamina and food stamina so AfterFood can measure
    /// what this update removed.
    /// </summary>
    private static void BeforeFood(
        Player __instance,
        bool __1,
        out FoodSnapshot __state
    )
    {
        __state = new FoodSnapshot();
        if (
            instance == null
            || !instance.show.Value
            || __instance != Player.m_localPlayer
            || __instance.IsDead()
            || __1
        )
            return;
        // Same player-change reset as in Add, done here because this path can run before any
        // splash is added.
        if (instance.owner != __instance)
        {
            instance.splashes.Clear();
            instance.pendingStaminaLoss = 0f;
            instance.owner = __instance;
        }
        __state.Valid = true;
        __state.Maximum = __instance.GetMaxStamina();
        __state.FoodStamina = FoodStamina(__instance);
    }

    /// <summary>
    /// Shows lost maximum stamina as kind 3 once at least one whole point has built up. Each update
    /// adds the smaller of the food-stamina drop and the maximum-stamina drop, so rises and
    /// one-sided changes add nothing. Example: three drops of 0.4 sum to 1.2, which shows "-1 max
    /// stamina" and carries 0.2.
    /// </summary>
    private static void AfterFood(
        Player __instance,
        FoodSnapshot __state
    )
    {
        if (instance == null || !__state.Valid || __instance.IsDead())
            return;
        float lost = __state.FoodStamina
            - FoodStamina(__instance);
        float maximumLost = __state.Maximum
            - __instance.GetMaxStamina();
        if (
            lost <= 0f
            || maximumLost <= 0f
            || float.IsNaN(maximumLost)
            || float.IsInfinity(maximumLost)
        )
            return;
        instance.pendingStaminaLoss += Mathf.Min(
            lost,
            maximumLost
        );
        // The tiny epsilon keeps sums such as 0.999999, left by float accumulation, from flooring
        // to 0.
        int floored = Mathf.FloorToInt(
            instance.pendingStaminaLoss + 0.00001f
        );
        if (floored < 1)
            return;
        instance.pendingStaminaLoss = Mathf.Max(
            0f,
            instance.pendingStaminaLoss - floored
        );
        instance.Add(
            floored,
            __instance.GetCenterPoint() + Vector3.up * 0.15f,
            3
        );
    }

    /// <summary>
    /// Prefix on the in-world text call; returning false skips the game's text. With display on,
    /// blocked zeros and matched enemy numbers are replaced. When the argument at index 4 is true,
    /// the text is suppressed with nothing drawn in its place. All other text is left to the game.
    /// </summary>
    private static bool NativeText(
        DamageText.TextType __0,
        Vector3 __1,
        string __3,
        bool __4
    )
    {
        if (instance == null || !instance.show.Value)
            return true;
        if (instance.BlueBlock(__0, __1, __3))
            return false;
        if (__4)
            return false;
        return !instance.EnemyText(__0, __1, __3);
    }

    /// <summary>
    /// Prefix on RPC_Heal, for the local player only; it pushes health and a point 0.65 metres
    /// above the centre onto the heals stack.
    /// </summary>
    private static void BeforeHeal(
        Character __instance,
        out Capture __state
    )
    {
        __state = null;
        if (
            instance == null
            || !instance.show.Value
            || Player.m_localPlayer == null
            || __instance != Player.m_localPlayer
        )
            return;
        __state = new Capture
        {
            Target = __instance,
            Before = __instance.GetHealth(),
            Position = __instance.GetCenterPoint()
                + Vector3.up * 0.65f,
        };
        heals.Add(__state);
    }

    /// <summary>
    /// Same accounting as AfterDamage, applied to heals: health gained minus what nested heals
    /// already showed, queued as kind 2. Example: a heal from 50 to 62 with nothing nested shows
    /// "+12".
    /// </summary>
    private static Exception AfterHeal(
        Exception __exception,
        Capture __state
    )
    {
        if (__state == null)
            return __exception;
        heals.Remove(__state);
        if (__exception != null || instance == null || __state.Target == null)
            return __exception;
        try
        {
            float amount = Mathf.Max(
                0f,
                __state.Target.GetHealth() - __state.Before
            );
            for (int i = heals.Count - 1; i >= 0; i--)
            {
                if (heals[i].Target == __state.Target)
                {
                    heals[i].Nested += amount;
                    break;
                }
            }
            float extra = Mathf.Max(0f, amount - __state.Nested);
            if (
                extra > 0.0001f
                && !float.IsNaN(extra)
                && !float.IsInfinity(extra)
            )
                instance.Add(extra, __state.Position, 2);
        }
        catch
        {
            instance.Logger.LogDebug(
                "Skipped an unavailable healing visual."
            );
        }
        return __exception;
    }

    /// <summary>
    /// Runs each frame. While display is off, no local player exists or the player has changed, all
    /// collected state is cleared and owner is updated. Otherwise previews and stagger times are
    /// maintained and finished splashes are removed. Banners live for half the configured duration
    /// and everything else for the full duration; at the default of 1.6 seconds, a banner goes
    /// after 0.8.
    /// </summary>
    private void Update()
    {
        if (
            !show.Value
            || owner != Player.m_localPlayer
            || Player.m_localPlayer == null
        )
        {
            splashes.Clear();
            fountainLanes.Clear();
            enemyContacts.Clear();
            pendingStaminaLoss = 0f;
            owner = Player.m_localPlayer;
            return;
        }
        UpdatePreview();
        PruneStaggers();
        float now = Time.unscaledTime;
        splashes.RemoveAll(new Predicate<Splash>(
            splash => now - splash.Born
                >= (
                    splash.Kind == 4
                        ? duration.Value * 0.5f
                        : duration.Value
                )
        ) );
    }

    /// <summary>
    /// Creates the text style on first use, inside OnGUI where GUI.skin is available. On every call
    /// it refreshes the font from the other plugin's shared style when one is found, or else from
    /// the skin's label font. It also ensures the heart texture and builds the splat backdrop once.
    /// </summary>
    private void EnsureStyle()
    {
        if (style == null)
        {
            style = new GUIStyle(GUI.skin.label);
            style.alignment = TextAnchor.MiddleCenter;
            style.padding = new RectOffset();
            style.fontStyle = FontStyle.Bold;
            style.richText = false;
            style.wordWrap = false;
        }
        // GetValue(null) reads a static field; the lookup is retried on later calls until that
        // plugin is found.
        if (clockStyle == null && Chainloader.PluginInfos.TryGetValue("Azumatt.AzuClock", out PluginInfo clock))
            clockStyle = AccessTools.Field(clock.Instance.GetType(), "Style");
        GUIStyle clockSharedStyle = clockStyle == null
            ? null
            : clockStyle.GetValue(null) as GUIStyle;
        style.font = clockSharedStyle == null
            ? GUI.skin.label.font
            : clockSharedStyle.font;
        EnsureHeart();
        if (burstTexture != null)
            return;
        burstTexture = new Texture2D(
            64,
            64,
            TextureFormat.RGBA32,
            false
        );
        burstTexture.wrapMode = TextureWrapMode.Clamp;
        Color[] pixels = new Color[64 * 64];
        for (int y = 0; y < 64; y++)
        for (int x = 0; x < 64; x++)
        {
            // The backdrop is eight large and thirteen small lobes around radius 0.71, and the
            // factor of 32 softens the edge over about 1/32 of the radius. Pixels within 0.075 of
            // the edge are near black and form a rim, while the grey inside takes its tint from
            // GUI.color when drawn.
            float dx = (x - 31.5f) / 31.5f;
            float dy = (y - 31.5f) / 31.5f;
            float angle = Mathf.Atan2(dy, dx);
            float distance = Mathf.Sqrt(dx * dx + dy * dy);
            float spikes = 0.71f + 0.12f * Mathf.Cos(angle * 8f)
                + 0.055f * Mathf.Cos(angle * 13f);
            float shape = Mathf.Clamp01((spikes - distance) * 32f);
            pixels[y * 64 + x] = distance > spikes - 0.075f
                ? new Color(0.015f, 0f, 0f, shape * 0.9f)
                : new Color(0.29f, 0.29f, 0.29f, shape * 0.85f);
        }
        burstTexture.SetPixels(pixels);
        burstTexture.Apply();
    }

    /// <summary>
    /// Draws every splash on the repaint event while display is on and neither the menu nor the map
    /// is visible. For each splash it picks a layout group and finds a screen point, works out
    /// fade, alpha, pop and motion, and fits the text into its backdrop or heart. It then draws the
    /// backdrop, heart or banner together with outlined text. GUI colour and matrix are restored at
    /// the end, even if a draw throws.
    /// </summary>
    private void OnGUI()
    {
        if (
            Event.current.type != EventType.Repaint
            || !show.Value
            || splashes.Count == 0
            || Player.m_localPlayer == null
            || SagaConfigPreview.MenuVisible()
            || SagaConfigPreview.MapVisible()
        )
            return;
        Camera camera = Camera.main;
        if (camera == null)
            return;
        EnsureStyle();
        Color oldColor = GUI.color;
        Matrix4x4 oldMatrix = GUI.matrix;
        try
        {
            // Two passes: stagger banners first and all other splashes second, so numbers are
            // drawn over banners.
            for (int pass = 0; pass < 2; pass++)
            foreach (Splash s in splashes)
            {
                if (s.Kind == 4 != (pass == 0))
                    continue;
                // The matrix is reset for each splash, so a transform applied for one splash
                // doesn't carry into the next.
                GUI.matrix = oldMatrix;
                SagaEffectLayout motion = s.Kind == 4
                    ? staggerLayout
                    : s.Kind == 2 || s.Kind == 6
                        ? healingLayout
                        : s.Kind == 5 || s.Kind == 7
                            ? enemyLayout
                            : personalLayout;
                if (!motion.Visible)
                    continue;
                float age = Time.unscaledTime - s.Born;
                // fade is normalised age, 0 at birth and 1 at expiry; banners use half the
                // duration, as in Update.
                float fade = Mathf.Clamp01(
                    age / (
                        s.Kind == 4
                            ? duration.Value * 0.5f
                            : duration.Value
                    )
                );
                if (
                    s.Kind == 4
                    && s.Follow == null
                )
                    continue;
                // Own splashes are own damage, own poison and blocked zeros on the local player.
                // They sit lower on the body, at 0.1 metres, and get screen smoothing.
                bool personal = s.Kind == 0
                    || s.Kind == 1
                    || (
                        s.Kind == 8
                        && s.Follow == Player.m_localPlayer
                    );
                if (s.Follow != null)
                    s.Position = s.Follow.GetCenterPoint()
                        + Vector3.up
                            * (personal ? 0.1f : 0.35f);
                Vector3 point = s.Position;
                Vector3 screen;
                // Samples go to a fixed point right of centre, and own heals to the health bar's
                // popup position (skipped while the bar is hidden); everything else is projected
                // by the camera. The popup's y is flipped here because y is flipped back below.
                if (s.Preview)
                    screen = new Vector3(
                        Screen.width * 0.72f,
                        Screen.height * 0.48f,
                        1f
                    );
                else if (s.Kind == 2)
                {
                    if (!WelbeRio.WelbeRio.HealthBarVisible)
                        continue;
                    Vector2 anchored =
                        WelbeRio.WelbeRio
                            .HealingPopupScreenPosition;
                    screen = new Vector3(
                        anchored.x,
                        Screen.height - anchored.y,
                        1f
                    );
                }
                else
                    screen = camera.WorldToScreenPoint(point);
                // Points behind the camera are skipped.
                if (screen.z <= 0f)
                    continue;
                if (personal)
                {
                    Vector2 live = new Vector2(
                        screen.x,
                        screen.y
                    );
                    if (!s.HasScreenAnchor)
                    {
                        s.ScreenAnchor = live;
                        s.HasScreenAnchor = true;
                    }
                    // Smoothing runs once per frame. At 60 frames per second it moves about 26
                    // percent of the way to the live point (1 − e^−0.3), then is held within 32
                    // pixels of it, so a fast camera turn can't leave the splash far behind.
                    if (s.AnchorFrame != Time.frameCount)
                    {
                        s.ScreenAnchor = Vector2.Lerp(
                            s.ScreenAnchor,
                            live,
                            1f - Mathf.Exp(
                                -18f
                                * Time.unscaledDeltaTime
                            )
                        );
                        s.ScreenAnchor = live
                            + Vector2.ClampMagnitude(
                                s.ScreenAnchor - live,
                                32f
                            );
                        s.AnchorFrame = Time.frameCount;
                    }
                    screen.x = s.ScreenAnchor.x;
                    screen.y = s.ScreenAnchor.y;
                }
                float entryLength = personal
                    ? 0.75f
                    : 0.6f;
                // Full opacity until fade passes entryLength, then a linear fade to zero. Example:
                // an own splash at fade 0.875 has alpha 1 − 0.125/0.25 = 0.5.
                float alpha = fade < entryLength
                    ? 1f
                    : 1f
                        - (
                            fade - entryLength
                        ) / (1f - entryLength);

                // Pop that swells to 1.28 at 0.11 seconds and settles back to 1 at 0.22. Hearts
                // replace it with two Gaussian beats centred at 0.1 and 0.29 seconds.
                float followedPop =
                    1f + 0.28f
                        * Mathf.Sin(
                            Mathf.Clamp01(
                                age / 0.22f
                            ) * Mathf.PI
                        );
                if (s.Kind == 2 || s.Kind == 6)
                    followedPop =
                        1f + 0.22f
                            * Mathf.Exp(
                                -Mathf.Pow(
                                    (age - 0.1f)
                                    / 0.065f,
                                    2f
                                )
                            )
                        + 0.13f
                            * Mathf.Exp(
                                -Mathf.Pow(
                                    (age - 0.29f)
                                    / 0.07f,
                                    2f
                                )
                            );
                // Lane spread in pixels: own splashes start at 22 per lane and widen to 29, own
                // heals start centred and drift 8 per lane, and others go from 18 to 34. Own
                // splashes also sway by 3 pixels.
                float personalBonus =
                    personal
                        ? s.Lane
                            * (
                                22f
                                + 7f * fade
                            )
                        : s.Kind == 2
                            ? s.Lane
                                * 8f * fade
                            : s.Lane
                                * (
                                    18f
                                    + 16f * fade
                                );
                float x =
                    screen.x
                    + personalBonus
                    + (
                        personal
                            ? Mathf.Sin(
                                    age * 4f
                                    + s.Lane
                                )
                                * 3f
                            : 0f
                    );
                // GUI y runs downward, so screen y is flipped. Own splashes rise by at most about
                // 19 pixels (22·(1−e^−2)), while others rise by the configured Rise times fade.
                float y =
                    Screen.height
                    - screen.y
                    - (
                        personal
                            ? 22f
                                * (
                                    1f - Mathf.Exp(
                                            -2f * fade
                                        )
                                )
                            : rise.Value * fade
                    );
                // Emphasized splashes (own splashes, enemy damage and poison, and blocked zeros)
                // get a sized backdrop, fitted text and critical or fountain motion.
                bool emphasize = personal
                    || s.Kind == 5
                    || s.Kind == 7
                    || s.Kind == 8;
                if (emphasize)
                {
                    // Critical emphasized splashes use the configured pop and the straight-up
                    // rise. With fountain on, normal ones take the arc for their side instead.
                    // Either motion replaces the lane-based position.
                    if (s.Critical)
                    {
                        followedPop = 1f + critPop.Value
                            * Mathf.Sin(
                                Mathf.Clamp01(age / 0.22f)
                                * Mathf.PI
                            );
                        SagaHitMotion.Offset critical =
                            SagaHitMotion.Critical(
                                fade,
                                critRise.Value
                            );
                        x = screen.x + critical.X;
                        y = Screen.height
                            - screen.y + critical.Y;
                    }
                    else if (fountain.Value)
                    {
                        SagaHitMotion.Offset normal =
                            SagaHitMotion.Fountain(
                                fade,
                                s.FountainSide,
                                fountainWidth.Value,
                                fountainHeight.Value,
                                fountainDrop.Value
                            );
                        x = screen.x + normal.X;
                        y = Screen.height
                            - screen.y + normal.Y;
                    }
                }
                float baseWidth = 68f;
                float baseHeight = 56f;
                // Dividing by followedPop means the later products followedPop·splatScale equal
                // the value returned by Size; splashes that aren't emphasized use 1.
                float splatScale = emphasize
                    ? SagaHitMotion.Size(
                        s.Amount,
                        maxSplatDamage.Value,
                        s.Critical
                            ? critMin.Value
                            : normalMin.Value,
                        s.Critical
                            ? critMax.Value
                            : normalMax.Value,
                        s.Critical
                            ? critSize.Value
                            : 1f,
                        followedPop
                    )
                        / followedPop
                    : 1f;
                if (s.Critical)
                {
                    if (emphasize)
                    {
                        // Shake is scaled so that the default strength of 4 gives a factor of 1,
                        // and own crits get 75 percent of it. Different sine and cosine
                        // frequencies make it jitter rather than trace a circle.
                        float shake = SagaHitSizing.Shake(
                            age
                        ) * (critShake.Value / 4f)
                        * (personal ? 0.75f : 1f);
                        x += Mathf.Sin(age * 95f) * shake;
                        y += Mathf.Cos(age * 113f)
                            * shake * 0.65f;
                    }
                }
                // The layout group is given the point and the target's screen position. ScaleAt
                // gets a 180 by 80 reference size for banners and the 68 by 56 splat size for
                // everything else.
                motion.Anchor(ref x, ref y, screen.x, Screen.height - screen.y);
                motion.ScaleAt(
                    x,
                    y,
                    s.Kind == 4 ? 180f : 68f,
                    s.Kind == 4 ? 80f : 56f
                );
                // Font scale is 0.75 for stamina text and 0.85 for enemy kinds.
                style.fontSize = Mathf.RoundToInt(
                    fontSize.Value
                        * followedPop * splatScale
                        * (
                            s.Kind == 3
                                ? 0.75f
                            : s.Kind >= 5
                                ? 0.85f
                                : 1f
                        )
                );
                Vector2 size = style.CalcSize(
                    new GUIContent(s.Text)
                );
                Rect textRect = new Rect(
                    x - size.x * 0.5f - 8f,
                    y - size.y * 0.5f - 4f,
                    size.x + 16f,
                    size.y + 8f
                );
                // The text box is 72 percent of the backdrop's width and 50 percent of its height,
                // minus 4 pixels each. The font then shrinks one point at a time, stopping at 6,
                // until the text fits. Example: scale and pop of 1 give a box of about 45 by 24
                // pixels.
                if (emphasize)
                {
                    float maxW = baseWidth
                        * followedPop
                        * splatScale
                        * 0.72f - 4f;
                    float maxH = baseHeight
                        * followedPop
                        * splatScale
                        * 0.5f - 4f;
                    while (
                        style.fontSize > 6
                        && (
                            size.x > maxW
                            || size.y > maxH
                        )
                    )
                    {
                        style.fontSize -= 1;
                        size = style.CalcSize(
                            new GUIContent(s.Text)
                        );
                    }
                    textRect = new Rect(
                        x - maxW * 0.5f,
                        y - maxH * 0.5f,
                        maxW,
                        maxH
                    );
                }
                // The backdrop is drawn only when Burst Backdrop is on, tinted by SplatColor; the
                // text fitting above uses its size either way.
                if (burst.Value)
                {
                    if (emphasize)
                    {
                        GUI.color = SplatColor(s, alpha);
                        GUI.DrawTexture(
                            new Rect(
                                x
                                    - baseWidth * 0.5f
                                    * followedPop
                                    * splatScale,
                                y
                                    - baseHeight * 0.5f
                                    * followedPop
                                    * splatScale,
                                baseWidth * followedPop
                                    * splatScale,
                                baseHeight * followedPop
                                    * splatScale
                            ),
                            burstTexture
                        );
                    }
                }
                if (s.Kind == 2 || s.Kind == 6)
                {
                    // Heart scale grows with the square root of the heal, from 0.55 at zero to 1
                    // at the configured maximum. Example: 7.5 of 30 gives sqrt 0.25 = 0.5 and a
                    // scale of 0.775. Enemy hearts are a further 15 percent smaller, and their
                    // text fits into 64 by 36 percent of the heart.
                    float healScale = Mathf.Lerp(
                        0.55f,
                        1f,
                        Mathf.Sqrt(
                            Mathf.Clamp01(
                                s.Amount
                                    / maxHeartHeal.Value
                            )
                        )
                    );
                    if (s.Kind == 6)
                        healScale *= 0.85f;
                    float heartWidth = 84f * followedPop
                        * healScale;
                    float heartHeight = 72f * followedPop
                        * healScale;
                    float maxW = heartWidth * 0.64f - 4f;
                    float maxH = heartHeight * 0.36f - 4f;
                    style.fontSize = Mathf.Max(
                        6,
                        Mathf.RoundToInt(
                            fontSize.Value
                                * followedPop * healScale
                        )
                    );
                    size = style.CalcSize(
                        new GUIContent(s.Text)
                    );
                    while (
                        style.fontSize > 6
                        && (
                            size.x > maxW
                            || size.y > maxH
                        )
                    )
                    {
                        style.fontSize -= 1;
                        size = style.CalcSize(
                            new GUIContent(s.Text)
                        );
                    }
                    textRect = new Rect(
                        x - maxW * 0.5f,
                        y - maxH * 0.5f,
                        maxW,
                        maxH
                    );
                    GUI.color = new Color(1f, 1f, 1f, alpha);
                    // The heart is drawn slightly below the text centre, with the offset scaling
                    // along with the heart.
                    GUI.DrawTexture(
                        new Rect(
                            x - heartWidth * 0.5f,
                            y - heartHeight * 0.5f + 4f * followedPop
                                * healScale,
                            heartWidth,
                            heartHeight
                        ),
                        s.Kind == 6
                            ? enemyHeartTexture
                            : heartTexture
                    );
                }
                // Banners go to DrawComicStagger with alpha as its fade; every other kind gets
                // outlined text.
                if (s.Kind == 4)
                {
                    DrawComicStagger(
                        x,
                        y,
                        s.Text,
                        age,
                        followedPop,
                        alpha
                    );
                }
                else
                {
                    GUI.color = Color.white;
                    // The shadow style is created lazily from style; font and size are copied each
                    // time, because style changes from one splash to the next.
                    if (shadowStyle == null)
                        shadowStyle = new GUIStyle(
                            style
                        );
                    shadowStyle.font = style.font;
                    shadowStyle.fontSize = style.fontSize;
                    shadowStyle.normal.textColor = new Color(
                        0,
                        0,
                        0,
                        alpha
                    );
                    // For tinted kinds, the outline takes the alpha SplatColor returns, which
                    // includes the configured colour's own alpha.
                    if (
                        emphasize
                        || s.Kind == 2
                        || s.Kind == 6
                    )
                        shadowStyle.normal.textColor =
                            new Color(
                                0,
                                0,
                                0,
                                SplatColor(
                                    s,
                                    alpha
                                ).a
                            );
                    for (int oy = -1; oy <= 1; oy++)
                    for (int ox = -1; ox <= 1; ox++)
                        if (ox != 0 || oy != 0)
                            GUI.Label(
                                new Rect(
                                    textRect.x + ox * 2,
                                    textRect.y + oy * 2,
                                    textRect.width,
                                    textRect.height
                                ),
                                s.Text,
                                shadowStyle
                            );
                    // Tinted kinds use SplatColor; stamina loss, the only other kind drawn here,
                    // is amber.
                    style.normal.textColor = emphasize
                        || s.Kind == 2
                        || s.Kind == 6
                        ? SplatColor(s, alpha)
                        : new Color(
                            1f,
                            0.72f,
                            0.18f,
                            alpha
                        );
                    GUI.Label(textRect, s.Text, style);
                }
            }
        }
        finally
        {
            GUI.color = oldColor;
            GUI.matrix = oldMatrix;
        }
    }

    /// <summary>
    /// Removes all patches, destroys the generated textures and clears shared state; instance is
    /// cleared only when it still points at this plugin.
    /// </summary>
    private void OnDestroy()
    {
        if (harmony != null)
            harmony.UnpatchSelf();
        if (burstTexture != null)
            UnityEngine.Object.Destroy(burstTexture);
        if (comicTexture != null)
            UnityEngine.Object.Destroy(comicTexture);
        if (hologramFrames != null)
            foreach (Texture2D frame in hologramFrames)
                if (frame != null)
                    UnityEngine.Object.Destroy(frame);
        if (heartTexture != null)
            UnityEngine.Object.Destroy(heartTexture);
        if (enemyHeartTexture != null)
            UnityEngine.Object.Destroy(enemyHeartTexture);
        fountainLanes.Clear();
        staggerTimes.Clear();
        captures.Clear();
        heals.Clear();
        splashes.Clear();
        if (instance == this)
            instance = null;
    }
}
