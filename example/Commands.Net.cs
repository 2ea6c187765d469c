// The example's network, main-menu and chat commands: each calls the stand-in's own methods, then runs a frame.
// RPCs sent to peers are printed as they go ("rpc -> UID NAME args", StandInNetwork.Echo).
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public static partial class Commands
{
    /// <summary>
    /// Uses the default integer style: "42" parses, while "4.0" and "1e3" throw FormatException.
    /// </summary>
    private static long NetUid(string s) { return long.Parse(s, CultureInfo.InvariantCulture); }
    /// <summary>
    /// Joins the words from index from with single spaces, so "peer 5 Old Tom" gives the name "Old
    /// Tom". Runs of spaces collapse unless quoted, and having nothing left throws with the same
    /// text the host uses for a missing word.
    /// </summary>
    private static string NetRest(string[] a, int from) { if (a.Length <= from) throw new ArgumentException("missing argument"); return string.Join(" ", a, from, a.Length - from); }

    public static void peer(string[] a) { StandInNetwork.AddPeer(NetUid(a[0]), NetRest(a, 1)); Engine.RunFrames(1); }
    public static void leave(string[] a) { StandInNetwork.RemovePeer(NetUid(a[0])); Engine.RunFrames(1); }
    /// <summary>
    /// Every argument is a uid; with none, an empty array is passed.
    /// </summary>
    public static void group(string[] a) { StandInNetwork.FormGroup(Array.ConvertAll(a, NetUid)); Engine.RunFrames(1); }
    public static void rpc(string[] a) { StandInNetwork.Deliver(NetUid(a[0]), a[1], NetRpcArgs(a, 2)); Engine.RunFrames(1); }
    public static void client(string[] a) { StandInNetwork.JoinAsClient(NetUid(a[0])); Engine.RunFrames(1); }
    public static void bed(string[] a)
    {
        if (a[0] != "in" && a[0] != "out") throw new ArgumentException("expected in or out, got " + a[0]);
        // Only the lower-case words in and out pass the check above. The uid defaults to
        // StandInNetwork.LocalUid when no second word is given.
        StandInNetwork.SetInBed(a.Length > 1 ? NetUid(a[1]) : StandInNetwork.LocalUid, a[0] == "in"); Engine.RunFrames(1);
    }
    public static void favorite(string[] a) { StandInNetwork.AddFavorite(a[0]); Engine.RunFrames(1); }
    /// <summary>
    /// The arguments are ignored; this only presses Return.
    /// </summary>
    public static void chat(string[] a) { Engine.PressKey(KeyCode.Return); Engine.RunFrames(1); }
    public static void type(string[] a) { StandInNetwork.TypeText(NetRest(a, 0)); Engine.RunFrames(1); }
    /// <summary>
    /// With no argument, -1 is passed.
    /// </summary>
    public static void erase(string[] a) { StandInNetwork.EraseText(a.Length > 0 ? int.Parse(a[0], CultureInfo.InvariantCulture) : -1); Engine.RunFrames(1); }
    public static void message(string[] a) { StandInNetwork.ChatMessageArrives(a[0], NetRest(a, 1)); Engine.RunFrames(1); }

    // Typed arguments: i:1 l:5 f:2.5 b:true s:text; "p:" starts a ZPackage that takes the typed values after it.
    private static object[] NetRpcArgs(string[] a, int from)
    {
        List<object> args = new List<object>();
        // Stays null until a "p:" word. After it, every typed value is written into the newest
        // package instead of becoming its own argument, so "i:1 p: s:a f:2" gives 1 and one
        // package holding "a" and 2.
        ZPackage package = null;
        for (int i = from; i < a.Length; i++)
        {
            int colon = a[i].IndexOf(':');
            // The kind is the text before the first colon and the value is everything after it, so
            // "s:a:b" gives "a:b" and "s:" gives an empty string. A word without a colon gets kind
            // "" and fails in the switch.
            string kind = colon < 0 ? "" : a[i].Substring(0, colon), v = a[i].Substring(colon + 1);
            // Only a bare "p:" starts a package. A later one starts another package, and "p:x" is
            // rejected by the switch.
            if (kind == "p" && v.Length == 0) { args.Add(package = new ZPackage()); continue; }
            object value;
            switch (kind)
            {
                case "i": value = int.Parse(v, CultureInfo.InvariantCulture); break;
                case "l": value = long.Parse(v, CultureInfo.InvariantCulture); break;
                // Unlike Number, this overload also allows thousands separators, so "1,000" gives
                // 1000.
                case "f": value = float.Parse(v, CultureInfo.InvariantCulture); break;
                // bool.Parse ignores case and surrounding white space, so "True" and "false" both
                // work.
                case "b": value = bool.Parse(v); break;
                case "s": value = v; break;
                default: throw new ArgumentException("expected a typed argument (i:1 l:5 f:2.5 b:true s:text p:), got " + a[i]);
            }
            // Each value goes through the Write overload of its own type, so the package gets an
            // int for i:1 and a long for l:1.
            if (package == null) args.Add(value);
            else if (value is int) package.Write((int)value);
            else if (value is long) package.Write((long)value);
            else if (value is float) package.Write((float)value);
            else if (value is bool) package.Write((bool)value);
            else package.Write((string)value);
        }
        return args.ToArray();
    }
}
