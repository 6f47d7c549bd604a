using System.Text.Json.Serialization;

namespace Tormero.Core.Support;

/// <summary>
/// What a support message is about. Not free text typed into a title, because a payment
/// question and a question about a reading reach a person differently.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<SupportCategory>))]
public enum SupportCategory
{
    /// <summary>Something is broken or refuses.</summary>
    Problem,
    /// <summary>General questions about features, using the program.</summary>
    Question,
    /// <summary>A reading looks wrong: temperature, power, clock, a chip not found.</summary>
    WrongReading,
    /// <summary>Buying, renewing, seats, invoices.</summary>
    Sales,
    /// <summary>An idea or an opinion about the program, with nothing to fix.</summary>
    Feedback,
}

/// <summary>Whose turn it is in a thread.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<SupportState>))]
public enum SupportState
{
    /// <summary>The customer wrote last: answer it.</summary>
    AwaitingUs,
    /// <summary>We wrote last: waiting on the customer.</summary>
    AwaitingThem,
    /// <summary>Finished.</summary>
    Closed,
}
