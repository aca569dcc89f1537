/*
 * Immutable records for a release file's details and a payload paired with its signature.
 */
namespace SymeRex;

internal record ReleaseInfo(
    string Version,
    string FileName,
    string Sha256,
    long Size);

internal record ReleaseEnvelope(
    string Payload,
    string Signature);
