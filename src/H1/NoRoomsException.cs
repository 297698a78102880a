namespace EZTable.H1;

/// <summary>
/// No heated room is placed in the model; the message says what the model has instead.
/// </summary>
internal sealed class NoRoomsException(string message) : Exception(message);
