/*
 * A chat entry from the user or assistant; a set Typing flag outranks both in Kind.
 */
using System;

namespace NetSentinel
{
    public sealed record ChatMessage(bool IsUser, string Text, DateTime Time)
    {
        public bool Typing { get; init; }
        public string Kind => Typing ? "typing" : IsUser ? "user" : "assistant";
    }
}
