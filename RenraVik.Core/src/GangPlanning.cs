using System.Net.Http.Json;
using System.Text.Json;

namespace RenraVik.Core;

/// <summary>One zero-based, end-exclusive range of generation ordinals.</summary>
public record GangSpan(int Start, int Count) { public int End => checked(Start + Count); }

/// <summary>One eligible separated original PDF page, identified independently of its local file path.</summary>
public record GangAsset(string Sha256, int Page, double Width, double Height);
