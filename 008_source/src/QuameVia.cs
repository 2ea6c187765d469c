/*
 * Keeps per-actor damage totals for one combat encounter at a time. Add rejects repeated ids, a
 * zero actor and damage that is non-positive, NaN or infinite, then calls Combat. Combat starts a
 * fresh encounter, clearing totals and target names, if the previous one has gone idle. Advance
 * ends an encounter once IdleSeconds pass with no activity and records LastActivity as its end.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

public sealed class DALTELIXEncounterLedger
{
    public sealed class Entry { public long Actor; public double Damage; public int Skill; }
    public readonly Dictionary<long, Entry> Entries = new Dictionary<long, Entry>();
    private readonly HashSet<string> seen = new HashSet<string>();
    private readonly Queue<string> seenOrder = new Queue<string>();
    private readonly HashSet<string> targetNames = new HashSet<string>();
    public string TargetName = "Combat";
    public bool Active, HasEncounter;
    public double Started, LastHit, LastActivity, Ended;
    public double IdleSeconds = 60.0;

    public void Advance(double now) { if (Active && now - LastActivity >= IdleSeconds) { Active = false; Ended = LastActivity; } }
    public void Combat(double now) { Advance(now); if (!Active) { Entries.Clear(); targetNames.Clear(); Active = HasEncounter = true; Started = now; LastHit = 0; TargetName = "Combat"; } LastActivity = now; }
    public bool Add(string id, double now, long actor, double damage, string target, string targetName, bool killed, int skill)
    {
        if (string.IsNullOrEmpty(id) || actor == 0 || damage <= 0 || double.IsNaN(damage) || double.IsInfinity(damage) || !seen.Add(id)) return false;
        // Only the 4096 most recent ids are remembered, so an id evicted from the queue would be
        // accepted again.
        seenOrder.Enqueue(id); if (seenOrder.Count > 4096) seen.Remove(seenOrder.Dequeue());
        // TargetName shows a name only while every hit in the encounter has had the same one. A
        // second distinct name switches it to "Combat".
        Combat(now); LastHit = now; targetNames.Add(targetName); TargetName = targetNames.Count == 1 ? targetName : "Combat";
        Entry entry; if (!Entries.TryGetValue(actor, out entry)) Entries.Add(actor, entry = new Entry { Actor = actor });
        entry.Damage += damage; entry.Skill = skill; return true;
    }
    public double Remaining(double now) { return Active ? Math.Max(0.0, IdleSeconds - (now - LastActivity)) : 0.0; }
    /// <summary>
    /// The result is never below 1. For example, a single hit at t=10 gives 1, not 0.
    /// </summary>
    public double Duration(double now) { return HasEncounter ? Math.Max(1.0, (Active ? LastActivity : Ended) - Started) : 1.0; }
    public void Reset() { Entries.Clear(); targetNames.Clear(); seen.Clear(); seenOrder.Clear(); Active = HasEncounter = false; Started = LastHit = LastActivity = Ended = 0; TargetName = "Combat"; }
}
