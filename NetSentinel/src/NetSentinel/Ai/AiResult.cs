namespace NetSentinel.Ai;

/// <summary>An answer from the AI: Ok with its text, or not Ok with the reason.</summary>
public sealed record AiResult(bool Ok, string Text);

/// <summary>One turn of a conversation, in the chat-completions roles ("user", "assistant").</summary>
public sealed record ChatTurn(string Role, string Content);
