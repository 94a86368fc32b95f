// Stand-in for Actipro SyntaxEditor for WPF (ActiproSoftware.Text.Lexing): the lexer contract and
// plain token base classes.
using ActiproSoftware.Text.Utility;

namespace ActiproSoftware.Text.Lexing {
  public interface IToken {
    int Id { get; }
    int StartOffset { get; }
    int EndOffset { get; }
    int Length { get; }
    TextPosition StartPosition { get; }
    TextPosition EndPosition { get; }
  }
  public interface ILexerContext { }
  public interface ILexerTarget {
    ILexerContext OnPreParse(ref int offset);
    bool OnTokenParsed(IToken token, object lexicalState);
    void OnPostParse(int endOffset);
  }
  public interface ITokenIdProvider {
    int MinId { get; }
    int MaxId { get; }
    bool ContainsId(int id);
    string GetDescription(int id);
    string GetKey(int id);
  }
  public interface ILexer : IKeyedObject {
    ITokenIdProvider TokenIdProvider { get; }
    TextRange Parse(TextSnapshotRange snapshotRange, ILexerTarget target);
  }
}

namespace ActiproSoftware.Text.Lexing.Implementation {
  public abstract class TokenBase : IToken {
    public abstract int Id { get; }
    public int StartOffset { get; set; }
    public int Length { get; set; }
    public int EndOffset => StartOffset + Length;
    public TextPosition StartPosition { get; set; }
    public TextPosition EndPosition { get; set; }
  }
  public abstract class TokenIdProviderBase : ITokenIdProvider {
    public abstract int MinId { get; }
    public abstract int MaxId { get; }
    public abstract bool ContainsId(int id);
    public abstract string GetDescription(int id);
    public abstract string GetKey(int id);
  }
}
