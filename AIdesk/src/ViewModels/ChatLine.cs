namespace AIdesk.ViewModels;

/// <summary>One chat line: mine, the other side's, or a system notice.</summary>
public sealed record ChatLine(string Text, bool Mine, string Time, bool IsSystem);
