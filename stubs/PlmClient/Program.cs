// Stand-in for the PLM desktop client that the plug-in talks to. It listens on 127.0.0.1:23457
// for the plug-in's requests and on 23458 for ReadDwgFiles' answers, messages framed as the
// plug-in's TCPClient frames them (4-byte little-endian length, then the bytes). It prints every
// request; keeps checked-in and imported documents and lists them on FindObject; reads the edits
// for TitleEdit, BomEdit and BomSet from standard input and replies; `addfiles PATH…` sends AddFiles.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Kingdee.K3.PLM.Common.Cad.EntityClass;
using Newtonsoft.Json;

public static class Program
{
    private static readonly List<Socket> Open = new List<Socket>();
    private static readonly Dictionary<string, CadDataStruct> Documents = new Dictionary<string, CadDataStruct>();
    private static readonly ConcurrentQueue<Action<string>> Pending = new ConcurrentQueue<Action<string>>();
    private static readonly string[] BlockSettings = { "IsCustomBlock", "BOMBlockName", "TitleBlockName", "IsReadLayoutSpace" };
    private static string settingsFile;

    public static void Main(string[] args)
    {
        settingsFile = args.FirstOrDefault();
        Listen(23457, Serve);
        Listen(23458, socket => Read(socket, data => Console.WriteLine("23458: " + Encoding.UTF8.GetString(data))));
        Console.WriteLine("PLM client stand-in listening on 127.0.0.1:23457 and 23458");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (Pending.TryDequeue(out var edit))
                edit(line.Trim());
            else if (line.StartsWith("addfiles "))
                AddFiles(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1));
            else if (line.Trim().Length > 0)
                Console.WriteLine("nothing waits for edits; commands: addfiles PATH…");
        }
    }

    private static void Listen(int port, Action<Socket> serve)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var socket = listener.AcceptSocket();
                new Thread(() => serve(socket)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    private static void Serve(Socket socket)
    {
        lock (Open) Open.Add(socket);
        Read(socket, data => Handle(socket, JsonConvert.DeserializeObject<CadDataModel>(Encoding.UTF8.GetString(data))));
        lock (Open) Open.Remove(socket);
    }

    private static void Read(Socket socket, Action<byte[]> handle)
    {
        try
        {
            using (var stream = new NetworkStream(socket, true))
            using (var reader = new BinaryReader(stream))
            {
                while (true)
                    handle(reader.ReadBytes(reader.ReadInt32()));
            }
        }
        catch (IOException)
        {
        }
    }

    private static void Send(Socket socket, CadDataModel model)
    {
        byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(model));
        socket.Send(BitConverter.GetBytes(data.Length).Concat(data).ToArray());
        Console.WriteLine("sent " + model.CadCommand);
    }

    private static void Print(CadDataStruct data)
    {
        Console.WriteLine("  " + (data.FileName ?? "row") + ": " + string.Join("; ", data.DicPropertyInfos.Select(p => p.Key + "=" + p.Value)));
    }

    private static void Handle(Socket socket, CadDataModel model)
    {
        Console.WriteLine("request " + model.CadCommand + " (" + model.CadType + ", virtual names " + model.IsGenerateVirtualName + ")");
        foreach (var data in model.CadDataStructs ?? new List<CadDataStruct>())
            Print(data);
        switch (model.CadCommand)
        {
            case CadCommand.GCADCheckIn:
            case CadCommand.GCADImprot:
                foreach (var data in model.CadDataStructs.Where(d => d.IsRoot))
                    lock (Documents) Documents[data.FileName] = data;
                break;
            case CadCommand.FindObject:
                lock (Documents)
                    foreach (var data in Documents.Values)
                        Print(data);
                break;
            case CadCommand.TitleEdit:
                Console.WriteLine("title edits (TAG=VALUE;…):");
                Pending.Enqueue(line =>
                {
                    Apply(line, tag => model.CadDataStructs[0]);
                    Send(socket, model);
                });
                break;
            case CadCommand.BomEdit:
                var param = JsonConvert.DeserializeObject<Dictionary<string, string>>(model.Param.ToString());
                Console.WriteLine("  layout: " + string.Join("; ", param.Select(p => p.Key + "=" + p.Value)));
                Console.WriteLine("row edits (ROW:TAG=VALUE;…):");
                model.CadDataStructs.RemoveAt(0);
                Pending.Enqueue(line =>
                {
                    CadDataStruct row = null;
                    Apply(line, row: r => row = model.CadDataStructs.FirstOrDefault(d => No(d) == r), target: tag => row);
                    Send(socket, model);
                    Console.WriteLine("layout edits (caption=value;…):");
                });
                Pending.Enqueue(line =>
                {
                    if (line.Length == 0)
                        return;
                    foreach (var pair in Pairs(line))
                        param[pair.Key] = pair.Value;
                    Send(socket, new CadDataModel { CadType = model.CadType, CadCommand = CadCommand.BomSet, Param = param });
                });
                break;
            case CadCommand.BomSet:
                foreach (var key in BlockSettings)
                    Console.WriteLine("  " + key + "=" + Setting(key));
                Console.WriteLine("block-name settings (KEY=VALUE;…):");
                Pending.Enqueue(line =>
                {
                    foreach (var pair in Pairs(line).Where(p => BlockSettings.Contains(p.Key)))
                        WriteSetting(pair.Key, pair.Value);
                });
                break;
        }
    }

    private static string No(CadDataStruct row) =>
        row.DicPropertyInfos.TryGetValue("序号", out var no) || row.DicPropertyInfos.TryGetValue("NO", out no) ? no : null;

    private static IEnumerable<KeyValuePair<string, string>> Pairs(string line) =>
        line.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Where(p => p.Contains('='))
            .Select(p => new KeyValuePair<string, string>(p.Substring(0, p.IndexOf('=')).Trim(), p.Substring(p.IndexOf('=') + 1).Trim()));

    /// <summary>TAG=VALUE pairs, each applied to the target; "ROW:" before a tag picks the row.</summary>
    private static void Apply(string line, Func<string, CadDataStruct> target, Action<string> row = null)
    {
        foreach (var pair in Pairs(line))
        {
            string tag = pair.Key;
            int colon = tag.IndexOf(':');
            if (colon > 0 && row != null)
            {
                row(tag.Substring(0, colon).Trim());
                tag = tag.Substring(colon + 1).Trim();
            }
            var data = target(tag);
            if (data != null)
                data.DicPropertyInfos[tag] = pair.Value;
        }
    }

    private static void AddFiles(IEnumerable<string> paths)
    {
        Socket newest;
        lock (Open) newest = Open.LastOrDefault();
        if (newest == null)
        {
            Console.WriteLine("no open connection from the plug-in");
            return;
        }
        Send(newest, new CadDataModel { CadType = CadType.K3PLM, CadCommand = CadCommand.AddFiles, CadDataStructs = paths.Select(p => new CadDataStruct(Path.GetFullPath(p))).ToList() });
    }

    private static string[] SettingsLines() => settingsFile != null && File.Exists(settingsFile) ? File.ReadAllLines(settingsFile) : new string[0];

    private static int SettingLine(string[] lines, string key)
    {
        string section = "";
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line.StartsWith("["))
                section = line;
            else if (section == "[AutoCAD]" && line.StartsWith(key + "="))
                return i;
        }
        return -1;
    }

    private static string Setting(string key)
    {
        var lines = SettingsLines();
        int i = SettingLine(lines, key);
        return i < 0 ? "" : lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
    }

    private static void WriteSetting(string key, string value)
    {
        if (settingsFile == null)
        {
            Console.WriteLine("no settings file was named on the command line");
            return;
        }
        var lines = SettingsLines().ToList();
        int i = SettingLine(lines.ToArray(), key);
        if (i >= 0)
            lines[i] = key + "=" + value;
        else
        {
            if (!lines.Any(l => l.Trim() == "[AutoCAD]"))
                lines.Add("[AutoCAD]");
            lines.Insert(lines.FindIndex(l => l.Trim() == "[AutoCAD]") + 1, key + "=" + value);
        }
        File.WriteAllLines(settingsFile, lines);
        Console.WriteLine("wrote " + key + "=" + value + " to " + settingsFile);
    }
}
