using DorlaZo.Mql4Runtime;

namespace DorlaZo.Desktop.EA.Mql4;

/// <summary>
/// On-disk cache for MQL4 pseudo-compilation. Source files (.mq4) live under
/// ~/.dorlazo/eas/ alongside their compiled .ea4 bytecode — an imported
/// source is compiled and both files are written together.
///
/// Real .ex4 binaries are NOT supported (they are opaque, undocumented
/// MetaQuotes bytecode). Uploading one produces a helpful error.
/// </summary>
public class EaStorage
{
    public string RootDir { get; }

    public EaStorage()
    {
        RootDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".dorlazo", "eas");
        // Created up front so ListNames and every later write can assume the folder exists.
        Directory.CreateDirectory(RootDir);
    }

    /// <summary>
    /// Only .ea4 files count as stored programs; a source with no compiled twin is not listed.
    /// </summary>
    public IEnumerable<string> ListNames()
        => Directory.EnumerateFiles(RootDir, "*.ea4")
                    .Select(Path.GetFileNameWithoutExtension)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .OrderBy(n => n!);

    public string Ea4PathFor(string baseName) => Path.Combine(RootDir, baseName + ".ea4");
    public string Mq4PathFor(string baseName) => Path.Combine(RootDir, baseName + ".mq4");

    /// <summary>
    /// Handle an uploaded file: .mq4 source → compile + persist (mq4 + ea4),
    /// .ea4 → persist as-is. .ex4 is refused.
    /// Returns (ok, message, base name, compiled program or null).
    /// </summary>
    public CompileOutcome Import(string sourcePath)
    {
        var ext = Path.GetExtension(sourcePath).ToLowerInvariant();
        var baseName = Path.GetFileNameWithoutExtension(sourcePath);
        // A path like ".mq4" has no base name and would map to a hidden file named only by its
        // extension.
        if (string.IsNullOrEmpty(baseName))
            return new CompileOutcome(false, "Invalid filename", baseName!, null);

        switch (ext)
        {
            case ".ea4":
                try
                {
                    Ea4Program prog;
                    // The file is parsed before it is copied, so a malformed .ea4 never lands in
                    // the store.
                    using (var fs = File.OpenRead(sourcePath))
                        prog = Ea4Program.Load(fs);
                    // Overwrites a stored program of the same name; any .mq4 already stored under
                    // that name is left as it was.
                    File.Copy(sourcePath, Ea4PathFor(baseName), overwrite: true);
                    return new CompileOutcome(true,
                        $"Imported compiled .ea4 — {prog.Functions.Count} function(s), {prog.Globals.Count} global(s)",
                        baseName, prog);
                }
                catch (Exception ex)
                {
                    return new CompileOutcome(false, "Invalid .ea4 file: " + ex.Message, baseName!, null);
                }

            case ".ex4":
                return new CompileOutcome(false,
                    "Compiled MetaTrader .ex4 files use MetaQuotes' proprietary, undocumented bytecode " +
                    "and cannot be executed outside MetaTrader 4. Upload the .mq4 source instead, " +
                    "or a ZT4 .ea4 compiled in EA Studio.",
                    baseName!, null);
        }

        // Extensions are lowercased above, so ".MQ4" is accepted and ".txt" lands here.
        if (ext != ".mq4")
            return new CompileOutcome(false,
                "Only .mq4 (source) and .ea4 (ZT4 compiled) files are accepted.",
                baseName!, null);

        string source;
        try { source = File.ReadAllText(sourcePath); }
        catch (Exception ex) { return new CompileOutcome(false, "Read failed: " + ex.Message, baseName!, null); }

        try
        {
            // Compiling happens before anything is written, so a lex, parse or compile failure
            // leaves the store untouched.
            var program = Mql4ExpertAdvisor.CompileSource(source, baseName!);
            File.WriteAllText(Mq4PathFor(baseName!), source);
            // The .mq4 is written first; if creating or saving the .ea4 throws, the new source
            // stays on disk without a matching program.
            using var fs = File.Create(Ea4PathFor(baseName!));
            program.Save(fs);
            return new CompileOutcome(true,
                $"Compiled {program.Functions.Count} function(s), {program.Globals.Count} global(s), {program.Code.Length} bytes",
                baseName!, program);
        }
        catch (LexException ex) { return new CompileOutcome(false, "Lex error: " + ex.Message, baseName!, null); }
        catch (ParseException ex) { return new CompileOutcome(false, "Parse error: " + ex.Message, baseName!, null); }
        catch (Exception ex) { return new CompileOutcome(false, "Compile error: " + ex.Message, baseName!, null); }
    }

    /// <summary>Load an .ea4 file and return the program (or null).</summary>
    public Ea4Program? Load(string baseName)
    {
        var path = Ea4PathFor(baseName);
        // A missing file yields null, while a present but unreadable one throws from
        // Ea4Program.Load.
        if (!File.Exists(path)) return null;
        using var fs = File.OpenRead(path);
        return Ea4Program.Load(fs);
    }

    public bool Delete(string baseName)
    {
        var removed = false;
        // Either file may be absent; returns true if at least one of the pair was removed.
        foreach (var p in new[] { Mq4PathFor(baseName), Ea4PathFor(baseName) })
            if (File.Exists(p)) { File.Delete(p); removed = true; }
        return removed;
    }
}
