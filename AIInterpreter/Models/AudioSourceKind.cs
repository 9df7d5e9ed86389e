/*
 * Kinds of audio source a device entry can be: capture or loopback.
 */
namespace AIInterpreter.Models;

public enum AudioSourceKind
{
    Capture,
    Loopback
}
