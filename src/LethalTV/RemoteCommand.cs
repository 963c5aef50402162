namespace LethalTV;

// A remote button a client asks the host to apply, sent as one byte.
internal enum RemoteCommand : byte
{
    Next = 1,
    Previous = 2
}
