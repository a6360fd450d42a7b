using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DorlaZo.Mql4Runtime;

/// <summary>A function of an .ea4 program: its entry offset in the code block and its number of local slots.</summary>
public class Ea4Function
{
    public string Name { get; set; } = "";
    public int ParamCount { get; set; }
    public int LocalCount { get; set; }
    public int EntryOffset { get; set; }
    /// <summary>Names of the function's local slots.</summary>
    public List<string> LocalNames { get; } = new();
}

/// <summary>A global or extern variable: name, type, slot and initial value.</summary>
public class Ea4Global
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public int SlotIndex { get; set; }
    public bool IsExtern { get; set; }
    public object? InitValue { get; set; }
}

/// <summary>A compiled MQL4 program: constant pool, function list and the executable code block. The line map ties each instruction offset back to its line in the .mq4 source.</summary>
public class Ea4Program
{
    /// <summary>
    /// The trailing NUL makes the magic exactly 4 ASCII bytes, which Load reads back with
    /// ReadBytes(4).
    /// </summary>
    public const string Magic = "EA4\0";
    public const int Version = 2;

    public string SourceName { get; set; } = "";
    public List<object> Constants { get; } = new();
    public List<Ea4Function> Functions { get; } = new();
    /// <summary>The global and `extern` variables.</summary>
    public List<Ea4Global> Globals { get; } = new();
    public byte[] Code { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// -1 marks an absent start, init or deinit entry and round-trips as-is.
    /// </summary>
    public int EntryPoint { get; set; } = -1;
    public int InitEntryPoint { get; set; } = -1;
    public int DeinitEntryPoint { get; set; } = -1;
    public Dictionary<int, int> LineMap { get; } = new();

    /// <summary>The source line of a bytecode offset — 0 when there is no entry for exactly this offset.</summary>
    public int LineAt(int offset)
    {
        // Only an exact offset matches. On a miss TryGetValue sets line to 0, so an offset inside
        // a multi-byte instruction also gives 0.
        LineMap.TryGetValue(offset, out int line);
        return line;
    }

    /// <summary>
    /// Field order here must match Load exactly, since the format has no tags or offsets. Any new
    /// field goes at the end behind a version bump so Load can still branch on it.
    /// </summary>
    public void Save(Stream s)
    {
        // leaveOpen is true, so the caller keeps ownership of the stream and must dispose it.
        using var w = new BinaryWriter(s, Encoding.UTF8, true);
        w.Write(Encoding.ASCII.GetBytes(Magic));
        w.Write(Version);
        WriteString(w, SourceName);
        // Counts are cast to ushort, so more than 65535 constants, globals, functions or slot
        // names wrap silently and break the rest of the file on reload.
        w.Write((ushort)Constants.Count);
        foreach (var c in Constants) WriteConst(w, c);
        w.Write((ushort)Globals.Count);
        foreach (var g in Globals)
        {
            WriteString(w, g.Name);
            WriteString(w, g.Type);
            w.Write(g.SlotIndex);
            w.Write(g.IsExtern);
            // A null initial value is stored as int 0, so a reloaded global never has a null
            // InitValue.
            WriteConst(w, g.InitValue ?? 0);
        }
        w.Write((ushort)Functions.Count);
        foreach (var f in Functions)
        {
            WriteString(w, f.Name);
            w.Write((ushort)f.ParamCount);
            w.Write((ushort)f.LocalCount);
            w.Write(f.EntryOffset);
            w.Write((ushort)f.LocalNames.Count);
            foreach (var n in f.LocalNames) WriteString(w, n);
        }
        w.Write(EntryPoint);
        w.Write(InitEntryPoint);
        w.Write(DeinitEntryPoint);
        w.Write(Code.Length);
        w.Write(Code);
        w.Write(LineMap.Count);
        foreach (var kv in LineMap) { w.Write(kv.Key); w.Write(kv.Value); }
    }

    /// <summary>Reads the current format (version 2, with slot-name tables and line map) and the older version 1, whose `LocalNames`/`LineMap` are missing (left empty).</summary>
    public static Ea4Program Load(Stream s)
    {
        using var r = new BinaryReader(s, Encoding.UTF8, true);
        var magic = Encoding.ASCII.GetString(r.ReadBytes(4));
        if (magic != Magic) throw new InvalidDataException("Not an .ea4 file");
        var version = r.ReadInt32();
        if (version is < 1 or > Version) throw new InvalidDataException($"Unsupported .ea4 version {version}");
        // Version 1 files have neither the per-function slot-name table nor the line map. Both
        // reads below are skipped for them.
        bool hasNames = version >= 2;

        var prog = new Ea4Program { SourceName = ReadString(r) };
        int constCount = r.ReadUInt16();
        for (int i = 0; i < constCount; i++) prog.Constants.Add(ReadConst(r));
        int globalCount = r.ReadUInt16();
        for (int i = 0; i < globalCount; i++)
            prog.Globals.Add(new Ea4Global { Name = ReadString(r), Type = ReadString(r), SlotIndex = r.ReadInt32(), IsExtern = r.ReadBoolean(), InitValue = ReadConst(r) });
        int funcCount = r.ReadUInt16();
        for (int i = 0; i < funcCount; i++)
        {
            var f = new Ea4Function
            {
                Name = ReadString(r), ParamCount = r.ReadUInt16(), LocalCount = r.ReadUInt16(), EntryOffset = r.ReadInt32(),
            };
            if (hasNames) { int nameCount = r.ReadUInt16(); for (int j = 0; j < nameCount; j++) f.LocalNames.Add(ReadString(r)); }
            prog.Functions.Add(f);
        }
        prog.EntryPoint = r.ReadInt32();
        prog.InitEntryPoint = r.ReadInt32();
        prog.DeinitEntryPoint = r.ReadInt32();
        int codeLen = r.ReadInt32();
        // ReadBytes returns fewer bytes than codeLen at end of stream instead of throwing, so a
        // truncated file yields a shorter Code array.
        prog.Code = r.ReadBytes(codeLen);
        if (hasNames)
        {
            int lineCount = r.ReadInt32();
            // A repeated offset keeps the last line read rather than throwing.
            for (int i = 0; i < lineCount; i++) { var offset = r.ReadInt32(); prog.LineMap[offset] = r.ReadInt32(); }
        }
        return prog;
    }

    private static void WriteString(BinaryWriter w, string s)
    {
        var b = Encoding.UTF8.GetBytes(s);
        // The length prefix is a ushort of the UTF-8 byte count, not the char count. "ä" is 2
        // bytes, so a prefix of 2 covers one char.
        w.Write((ushort)b.Length); w.Write(b);
    }
    private static string ReadString(BinaryReader r)
    {
        ushort n = r.ReadUInt16();
        return Encoding.UTF8.GetString(r.ReadBytes(n));
    }
    /// <summary>
    /// Each constant is a one-byte tag followed by its payload: 1 int, 2 double, 3 string, 4 bool.
    /// Any other type, including null, writes only tag 0.
    /// </summary>
    private static void WriteConst(BinaryWriter w, object c)
    {
        switch (c)
        {
            case int i: w.Write((byte)1); w.Write(i); break;
            case double d: w.Write((byte)2); w.Write(d); break;
            case string s: w.Write((byte)3); WriteString(w, s); break;
            case bool b: w.Write((byte)4); w.Write(b); break;
            default: w.Write((byte)0); break;
        }
    }
    /// <summary>
    /// Tag 0 or an unknown tag reads back as int 0 and consumes no payload, so types outside the
    /// four tagged ones lose their value in a round trip.
    /// </summary>
    private static object ReadConst(BinaryReader r) => r.ReadByte() switch
    {
        1 => r.ReadInt32(),
        2 => r.ReadDouble(),
        3 => ReadString(r),
        4 => r.ReadBoolean(),
        _ => 0,
    };
}
