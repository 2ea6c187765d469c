// Stand-in for Valheim's server list data (plain stand-in): FileHelpers.FileLocation, LocalServerList (one "HOST:PORT" a line),
// ServerJoinData / ServerJoinDataDedicated.
using System;
using System.Collections.Generic;
using System.IO;

public class FileHelpers
{
    public enum FileSource { Local, Cloud }
    public struct FileLocation
    {
        public FileSource m_fileSource;
        public string m_path;
        public FileLocation(FileSource source, string path) { m_fileSource = source; m_path = path; }
    }
}

public abstract class ServerJoinData
{
    public abstract bool IsValid { get; }
}

public class ServerJoinDataDedicated : ServerJoinData
{
    public string m_host;
    public ushort m_port;
    bool m_parsed;
    public ServerJoinDataDedicated(string address)
    {
        address = (address ?? "").Trim();
        int colon = address.LastIndexOf(':');
        m_host = colon < 0 ? address : address.Substring(0, colon);
        m_parsed = colon > 0 && ushort.TryParse(address.Substring(colon + 1), out m_port) && m_port > 0
            && Uri.CheckHostName(m_host) != UriHostNameType.Unknown;
    }
    public override bool IsValid { get { return m_parsed; } }
    public override string ToString() { return m_host + ":" + m_port; }
}

public class LocalServerList : IDisposable
{
    readonly List<ServerJoinData> m_entries = new List<ServerJoinData>();
    public string m_name;
    public FileHelpers.FileLocation[] m_locations;
    public LocalServerList(string name, FileHelpers.FileLocation[] locations)
    {
        m_name = name; m_locations = locations ?? new FileHelpers.FileLocation[0];
        foreach (FileHelpers.FileLocation location in m_locations)
        {
            if (!File.Exists(location.m_path)) continue;
            foreach (string line in File.ReadAllLines(location.m_path))
                if (line.Trim().Length > 0) m_entries.Add(new ServerJoinDataDedicated(line));
            break;
        }
    }
    public int Count { get { return m_entries.Count; } }
    public ServerJoinData this[int index] { get { return m_entries[index]; } }
    public void Dispose() { m_entries.Clear(); }
}
