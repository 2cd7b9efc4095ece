/// <summary>
/// Immutable request that carries a process-rule mode together with the raw rules text.
/// </summary>
internal sealed record ProcessRulesUpdateRequest(string Mode, string RulesText);
