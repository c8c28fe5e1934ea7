namespace Melronex.Browser;

/// <summary>サーバーが署名した1サービス分の構成。</summary>
public sealed record ServiceProfile(
    int Version,
    string Id,
    string Name,
    string Mode,
    string ServerUrl,
    string ServerPublicKey,
    int Revision);
