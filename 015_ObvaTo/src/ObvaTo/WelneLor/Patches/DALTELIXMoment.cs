/*
 * Turns buff and food timers into a countdown label and an animated border. DALTELIXFoodReadiness
 * picks a border style from expiry and readiness times, DALTELIXBuffWarning draws that style as
 * coloured quads, and DALTELIXBuffTime formats the seconds shown. Animation samples unscaled time
 * only when the mesh rebuilds, so the border moves only while Pulse keeps marking vertices dirty.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

internal static class DALTELIXBuffTime
{
  /// <summary>
  /// Above a minute it shows whole minutes rounded up, otherwise whole seconds rounded up: 61 gives
  /// 2m, 60 gives 60s, 0.2 gives 1s, and negatives clamp to 0s.
  /// </summary>
  public static string Format(double seconds)
  {
    if (double.IsNaN(seconds) || double.IsInfinity(seconds))
      return "--";
    seconds = Math.Max(0, seconds);
    if (seconds > 60)
      return (Math.Ceiling(seconds / 60)).ToString("0") + "m";
    double whole = Math.Ceiling(seconds);
    return whole.ToString("0") + "s";
  }

  public static bool Warn(double seconds)
  {
    return seconds > 0 && seconds <= 60;
  }
}

public sealed class DALTELIXBuffWarning : MaskableGraphic
{
  public DALTELIXBuffBorder Mode = DALTELIXBuffBorder.ExpiringRed;

  public void Pulse()
  {
    raycastTarget = false;
    SetVerticesDirty();
  }

  protected override void OnPopulateMesh(VertexHelper mesh)
  {
    mesh.Clear();
    Rect rect = rectTransform.rect;
    float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * Mathf.PI * 1.5f);
    // Dividing by world scale keeps widths roughly constant on screen: scale 2 gives unit 0.5, and
    // the 0.1 floor caps unit at 10.
    float scale = Mathf.Max(0.1f, Mathf.Abs(rectTransform.lossyScale.x));
    float unit = 1f / scale;
    if (Mode == DALTELIXBuffBorder.ReadyYellow)
    {
      Ring(mesh, rect, 0, 2 * unit, new Color(1, 0.84f, 0.04f, 1));
      Ring(mesh, rect, 2 * unit, 2 * unit, new Color(1, 0.77f, 0.02f, 0.3f));
      return;
    }
    if (Mode == DALTELIXBuffBorder.SoonYellow || Mode == DALTELIXBuffBorder.UrgentRed)
    {
      float flash = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * Mathf.PI * 3);
      Color dash = Mode == DALTELIXBuffBorder.UrgentRed ? new Color(1, 0.025f, 0.01f, flash) : new Color(1, 0.86f, 0.025f, flash);
      // Capped at half the shorter side so opposite edges never overlap.
      float t = Mathf.Min(2 * unit, Mathf.Min(rect.width, rect.height) / 2);
      // Offsets 0, width, width+height and 2*width+height place each side on one shared perimeter,
      // and the reverse flags make the dashes march as one loop.
      DashSide(mesh, rect.xMin, rect.yMax - t, rect.width, t, true, false, 0, unit, dash);
      DashSide(mesh, rect.xMax - t, rect.yMin, rect.height, t, false, true, rect.width, unit, dash);
      DashSide(mesh, rect.xMin, rect.yMin, rect.width, t, true, true, rect.width + rect.height, unit, dash);
      DashSide(mesh, rect.xMin, rect.yMin, rect.height, t, false, false, 2 * rect.width + rect.height, unit, dash);
      return;
    }
    if (Mode == DALTELIXBuffBorder.None) return;
    Ring(mesh, rect, 0, 2 * unit, new Color(0.65f + 0.35f * pulse, 0.015f, 0.01f, 1));
    Ring(mesh, rect, 2 * unit, 2 * unit, new Color(1, 0.025f, 0.01f, 0.24f + 0.28f * pulse));
    Ring(mesh, rect, 4 * unit, 2 * unit, new Color(1, 0.025f, 0.01f, 0.06f + 0.14f * pulse));
  }

  private static void DashSide(VertexHelper mesh, float x, float y, float length, float thickness, bool horizontal, bool reverse, float perimeterOffset, float unit, Color color)
  {
    float period = 10 * unit;
    float dash = 4 * unit;
    // The first dash starts in (-period, 0] and shifts 24 units per second with a 10-unit period
    // and 4-unit dashes; starts before 0 are clipped by the Max below.
    float next = -Mathf.Repeat(perimeterOffset - Time.unscaledTime * 24 * unit, period);
    for (float start = next; start < length; start += period)
    {
      float a = Mathf.Max(0, start);
      float b = Mathf.Min(length, start + dash);
      if (b <= a) continue;
      float side = reverse ? length - b : a;
      if (horizontal)
        Quad(mesh, x + side, y, b - a, thickness, color);
      else
        Quad(mesh, x, y + side, thickness, b - a, color);
    }
  }

  private static void Ring(VertexHelper mesh, Rect rect, float inset, float thickness, Color color)
  {
    float x = rect.xMin + inset, y = rect.yMin + inset, width = rect.width - 2 * inset, height = rect.height - 2 * inset;
    if (width <= 0 || height <= 0) return;
    // Bottom and top strips span the full width and the sides fill between them, so corners are
    // covered once; clamping band to half the smaller side stops the strips crossing.
    float band = Mathf.Min(thickness, Mathf.Min(width, height) * 0.5f);
    Quad(mesh, x, y, width, band, color);
    Quad(mesh, x, y + height - band, width, band, color);
    Quad(mesh, x, y + band, band, height - 2 * band, color);
    Quad(mesh, x + width - band, y + band, band, height - 2 * band, color);
  }

  private static void Quad(VertexHelper mesh, float x, float y, float w, float h, Color color)
  {
    if (w <= 0 || h <= 0) return;
    int i = mesh.currentVertCount;
    mesh.AddVert(new Vector3(x, y), color, Vector2.zero);
    mesh.AddVert(new Vector3(x, y + h), color, Vector2.zero);
    mesh.AddVert(new Vector3(x + w, y + h), color, Vector2.zero);
    mesh.AddVert(new Vector3(x + w, y), color, Vector2.zero);
    mesh.AddTriangle(i, i + 1, i + 2);
    mesh.AddTriangle(i, i + 2, i + 3);
  }
}

internal static class DALTELIXFoodReadiness
{
  public static DALTELIXBuffBorder Expiry(double seconds)
  {
    // Zero or negative times mean no expiry warning: 10 gives UrgentRed, 30 ExpiringRed, 0 None.
    if (seconds > 0 && seconds <= 15) return DALTELIXBuffBorder.UrgentRed;
    if (seconds > 0 && seconds <= 60) return DALTELIXBuffBorder.ExpiringRed;
    return DALTELIXBuffBorder.None;
  }

  public static DALTELIXBuffBorder Select(double expirySeconds, bool canEat, double readySeconds)
  {
    // Expiry outranks readiness, which outranks the soon cue; readySeconds of exactly 0 still
    // counts as soon.
    DALTELIXBuffBorder expiry = Expiry(expirySeconds);
    if (expiry != DALTELIXBuffBorder.None) return expiry;
    if (canEat) return DALTELIXBuffBorder.ReadyYellow;
    if (readySeconds >= 0 && readySeconds <= 15) return DALTELIXBuffBorder.SoonYellow;
    return DALTELIXBuffBorder.None;
  }

  public static double UntilReady(double remaining, double total, double rate)
  {
    // Seconds until remaining falls to half of total: remaining 900, total 1200, rate 2 gives 150;
    // a zero, negative or NaN rate gives infinity.
    if (!(rate > 0)) return double.PositiveInfinity;
    return Math.Max(0, (remaining - total * 0.5) / rate);
  }
}
