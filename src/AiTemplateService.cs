/*
 * Immutable records describe AI prompt templates and purposes, a request that carries its full
 * template, and a saved artifact that records the template id and revision, source URL and request
 * id alongside its content and save time.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Melronex.Browser;

/// <summary>AI テンプレート・目的・要求形式の維持</summary>
public sealed record AiTemplate(
    string Id,
    string Name,
    string Purpose,
    string Provider,
    string Instruction,
    string Format,
    bool IsDefault,
    int Revision = 1)
{
    /// <summary>
    /// Text form joins name, provider and revision, so a template with Revision 3 renders as "Name
    /// ／ Provider ／ v3"; the revision is 1 when the constructor omits it.
    /// </summary>
    public override string ToString() => $"{Name} ／ {Provider} ／ v{Revision}";
}

/// <summary>整理や分析その他を含む目的分類</summary>
public sealed record AiPurpose(
    string Id,
    string Name,
    string Format,
    string Instruction)
{
    /// <summary>
    /// Text form is the name alone, leaving out the id, format and instruction.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>AI 要求を内部で分離して持つ</summary>
public sealed record AiRequest(
    string Id,
    string Provider,
    string SourceUrl,
    AiTemplate Template,
    string Text);

/// <summary>生成物の来歴を保持する</summary>
public sealed record AiArtifact(
    string Purpose,
    string Provider,
    string TemplateId,
    int TemplateRevision,
    string SourceUrl,
    string RequestId,
    string Content,
    DateTimeOffset SavedAt);
