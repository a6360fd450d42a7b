/*
 * Bundles a compile result: a success flag, a message, a base name and the built Ea4Program.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace DorlaZo.Desktop.EA.Mql4
{
    /// <summary>
    /// Positional record, so two outcomes are equal when all four values match.
    /// </summary>
    public record CompileOutcome(bool Success, string Message, string BaseName, Mql4Runtime.Ea4Program Program);
}
