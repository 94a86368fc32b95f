/*
 * Holds mutable, module-wide REPL state: the file name, an IDisposable kept as lastProcess, and a
 * string callback f. Each is an F# option left null, which F# reads as None, until a caller sets
 * it. The exit function defaults to ExitHandler, which logs and ends the process with code 0.
 * Assigning to the setter replaces that behaviour.
 */
using Microsoft.FSharp.Core;
using System;
using Garviro.Utilities;
namespace Garviro{namespace IDE{namespace REPL{[AutoOpen]
[CompilationMapping(SourceConstructFlags.Module)]
public static class Model{private static FSharpOption<string> filenameValue = null;

private static FSharpOption<IDisposable> lastProcessValue = null;

private static FSharpOption<FSharpFunc<string, Unit>> fValue = null;

private static FSharpFunc<Unit, bool> exitFunc = new ExitHandler();

[CompilationMapping(SourceConstructFlags.Value)]
public static FSharpOption<string> filename
{
get
{
                                   return filenameValue;
}
set
{
filenameValue = value;
}
}

[CompilationMapping(SourceConstructFlags.Value)]
public static FSharpOption<IDisposable> lastProcess
{
get
{
                                   return lastProcessValue;
}
set
{
lastProcessValue = value;
}
}

[CompilationMapping(SourceConstructFlags.Value)]
public static FSharpOption<FSharpFunc<string, Unit>> f
{
get
{
                                   return fValue;
}
set
{
fValue = value;
}
}

[CompilationMapping(SourceConstructFlags.Value)]
internal static FSharpFunc<Unit, bool> exit
{
get
{
                                   return exitFunc;
}
set
{
exitFunc = value;
}
}


[Serializable]
internal class ExitHandler:FSharpFunc<Unit, bool>
{
internal ExitHandler() : base()
{
}
public override bool Invoke(Unit unitVar0)
{
Logging.debug("exit called");
// Environment.Exit does not return, so the false below is never reached; it only satisfies the
// bool return type.
Environment.Exit(0);
return false;
}
}
}
}
}
}
