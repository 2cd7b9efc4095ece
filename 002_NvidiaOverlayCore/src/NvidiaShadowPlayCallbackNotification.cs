/// <summary>
/// Immutable value holding one callback's id, its two parameters and a timestamp.
/// </summary>
internal readonly record struct NvidiaShadowPlayCallbackNotification(
    int CallbackId,
    long WParam,
    long LParam,
    DateTimeOffset TimestampUtc);
