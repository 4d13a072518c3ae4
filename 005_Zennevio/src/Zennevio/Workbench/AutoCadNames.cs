using System.Collections.Generic;

namespace Zennevio.Workbench;

/// <summary>
/// Names AutoCAD already has (alias or command → command), which a command alias should not take over.
/// The host merges the aliases of acad.pgp over the built-in subset.
/// </summary>
public static class AutoCadNames
{
    /// <summary>A built-in subset of AutoCAD's standard aliases and commands, used when no PGP file is read.</summary>
    public static IReadOnlyDictionary<string, string> Fallback { get; } = Build();

    private static Dictionary<string, string> Build()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in new[]
                 {
                     "A=ARC", "AL=ALIGN", "AR=ARRAY", "B=BLOCK", "BR=BREAK", "C=CIRCLE", "CHA=CHAMFER", "CO=COPY",
                     "CP=COPY", "D=DIMSTYLE", "DI=DIST", "DLI=DIMLINEAR", "DT=TEXT", "E=ERASE", "EL=ELLIPSE",
                     "EX=EXTEND", "EXT=EXTRUDE", "F=FILLET", "G=GROUP", "H=HATCH", "I=INSERT", "J=JOIN",
                     "L=LINE", "LA=LAYER", "LEN=LENGTHEN", "LI=LIST", "M=MOVE", "MA=MATCHPROP", "MI=MIRROR",
                     "O=OFFSET", "P=PAN", "PE=PEDIT", "PL=PLINE", "POL=POLYGON", "PU=PURGE", "RE=REGEN",
                     "REC=RECTANG", "REG=REGION", "RO=ROTATE", "S=STRETCH", "SC=SCALE", "ST=STYLE",
                     "SU=SUBTRACT", "T=MTEXT", "TR=TRIM", "UNI=UNION", "X=EXPLODE", "Z=ZOOM"
                 })
        {
            var parts = pair.Split('=');
            map[parts[0]] = parts[1];
            map[parts[1]] = parts[1];
        }
        return map;
    }

    /// <summary>The PGP entries over the fallback: a PGP alias wins over a built-in one.</summary>
    public static IReadOnlyDictionary<string, string> Merge(IReadOnlyDictionary<string, string> pgp, IReadOnlyDictionary<string, string> fallback)
    {
        var map = new Dictionary<string, string>(fallback, StringComparer.OrdinalIgnoreCase);
        foreach (var pair in pgp)
        {
            map[pair.Key] = pair.Value;
            map.TryAdd(pair.Value, pair.Value);
        }
        return map;
    }

    /// <summary>Reads "ALIAS, *COMMAND" lines of an acad.pgp file; comments (;) and other lines are skipped.</summary>
    public static Dictionary<string, string> ParsePgp(string pgpText)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in (pgpText ?? "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == ';') continue;
            int comma = line.IndexOf(',');
            if (comma <= 0) continue;
            var alias = line[..comma].Trim();
            var command = line[(comma + 1)..].Trim();
            if (!command.StartsWith('*')) continue;
            command = command[1..].Trim();
            if (alias.Length > 0 && command.Length > 0) map[alias] = command;
        }
        return map;
    }
}
