/*
 * Lazily builds one shared CodeDom compiler provider per language, C# and Visual Basic. Each Lazy
 * wraps an F# function object whose Invoke calls CodeDomProvider.CreateProvider with the language
 * name. The provider is only created when Value is first read, and the same instance is returned
 * after that.
 */
using System.CodeDom.Compiler;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using System;
namespace Garviro{namespace IDE{namespace REPL{[CompilationMapping(SourceConstructFlags.Module)]
internal static class Compilers{private static readonly Lazy<CodeDomProvider> csharpProvider = LazyExtensions.Create<CodeDomProvider>(new CSharpProviderFactory());

private static readonly Lazy<CodeDomProvider> vbProvider = LazyExtensions.Create<CodeDomProvider>(new VisualBasicProviderFactory());

[CompilationMapping(SourceConstructFlags.Value)]
internal static Lazy<CodeDomProvider> csharp
{
get
{
return csharpProvider;
}
}

[CompilationMapping(SourceConstructFlags.Value)]
internal static Lazy<CodeDomProvider> vb
{
get
{
return vbProvider;
}
}


[Serializable]
internal class CSharpProviderFactory:FSharpFunc<Unit, CodeDomProvider>
{
internal CSharpProviderFactory() : base()
{
}
public override CodeDomProvider Invoke(Unit unitVar)
{
return CodeDomProvider.CreateProvider("C#");
}
}

[Serializable]
internal class VisualBasicProviderFactory:FSharpFunc<Unit, CodeDomProvider>
{
internal VisualBasicProviderFactory() : base()
{
}
/// <summary>
/// CreateProvider throws if no provider is configured for the language name. Because of the Lazy
/// wrapper, that error appears only when vb.Value is read.
/// </summary>
public override CodeDomProvider Invoke(Unit unitVar)
{
return CodeDomProvider.CreateProvider("VB");
}
}
}
}
}
}
