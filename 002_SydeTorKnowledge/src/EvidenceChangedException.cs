/*
 * Declares a sealed InvalidOperationException subtype that carries only the message its caller
 * supplies.
 */
namespace SydeTor.Knowledge;

public sealed class EvidenceChangedException(string message) : InvalidOperationException(message);
