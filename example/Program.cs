// The host: does BepInEx's and the engine's part (load every plug-in, run frames) and plays commands, one a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        // Both the current and the default thread culture are invariant, so parsing and printing
        // without an explicit culture behave the same on every machine.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        string game = null, script = null;
        // "--game DIR" sets the folder and any other argument sets the script, the last one
        // winning. A "--game" given as the final argument becomes the script.
        for (int i = 0; i < args.Length; i++)
            if (args[i] == "--game" && i + 1 < args.Length) game = args[++i];
            else script = args[i];
        // Exit code 2 means no game folder was given; otherwise the run returns 0 even when errors
        // were logged.
        if (game == null) { Console.Error.WriteLine("usage: dotnet run --project example -- --game DIR [SCRIPT]"); return 2; }
        game = Path.GetFullPath(game);
        // The folder is created if missing and set on StandInNetwork, and both resets run, all
        // before any plug-in loads.
        Directory.CreateDirectory(game);
        StandInNetwork.GameFolder = game;
        Engine.Reset();
        StandInGame.Reset();
        var assemblies = new List<Assembly> { typeof(Chainloader).Assembly };
        // Only DLLs in the program folder whose names start with "0" are loaded. They are passed
        // in ordinal name order after the Chainloader's own assembly, so a "01" file comes before
        // a "02" file.
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "0*.dll").OrderBy(f => f, StringComparer.Ordinal))
            assemblies.Add(Assembly.Load(AssemblyName.GetAssemblyName(file)));
        Chainloader.Load(game, assemblies);
        TextReader input = script == null ? Console.In : new StreamReader(script);
        string line;
        while ((line = input.ReadLine()) != null)
        {
            List<string> words = Split(line);
            // Blank and comment-only lines are skipped without an echo.
            if (words.Count == 0) continue;
            // The echo re-quotes empty words and words holding a space, so a quoted "a b" shows as
            // written, while extra spaces elsewhere collapse.
            Console.WriteLine("> " + string.Join(" ", words.Select(w => w.Length == 0 || w.Contains(' ') ? "\"" + w + "\"" : w)));
            // The command is the public static method of Commands named by the first word in lower
            // case and taking one string[], so "MENU" runs menu, while private helpers such as
            // Number cannot be called.
            MethodInfo command = typeof(Commands).GetMethod(words[0].ToLowerInvariant(), BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string[]) }, null);
            if (command == null) { Console.WriteLine("error: unknown command " + words[0]); continue; }
            // Invoke wraps a command's exception in a TargetInvocationException; the error is
            // printed and the next line runs.
            try { command.Invoke(null, new object[] { words.Skip(1).ToArray() }); }
            catch (TargetInvocationException e) { Console.WriteLine("error: " + Message(e.InnerException)); }
        }
        Console.WriteLine("# " + LogCounter.Errors.Count + " errors logged");
        return 0;
    }

    private static string Message(Exception e)
    {
        // Commands index their arguments directly, so a short line ends up here. The listed types
        // are printed by their message alone, and any other exception also gets its type name, as
        // in "NullReferenceException: ...".
        if (e is IndexOutOfRangeException) return "missing argument";
        if (e is FormatException || e is ArgumentException || e is KeyNotFoundException || e is InvalidOperationException) return e.Message;
        return e.GetType().Name + ": " + e.Message;
    }

    // Words split at white space; "double quotes" keep spaces; # outside quotes starts a comment.
    private static List<string> Split(string line)
    {
        var words = new List<string>();
        var word = new System.Text.StringBuilder();
        // any marks that a word has begun, so a pair of quotes still yields an empty word: type ""
        // x gives type, an empty word and x.
        bool quoted = false, any = false;
        foreach (char c in line)
        {
            // Quotes toggle anywhere, so ab"c d"e is the single word "abc de", and an unclosed
            // quote runs to the end of the line.
            if (c == '"') { quoted = !quoted; any = true; continue; }
            if (!quoted && c == '#') break;
            // Runs of white space add nothing, because a word is added only once something has
            // begun it.
            if (!quoted && char.IsWhiteSpace(c)) { if (any) words.Add(word.ToString()); word.Clear(); any = false; continue; }
            word.Append(c); any = true;
        }
        if (any) words.Add(word.ToString());
        return words;
    }
}
