/*
 * Describes an offered client update by version, size, SHA-256 digest and signed index, all fixed
 * at construction; a separate exception reports that no update can be offered.
 */
using System;

internal sealed class PreviewUpdateOffer
{
    internal PreviewUpdateOffer(Version version, long size, string digest, string index)
    {
        Version = version; Bytes = size; Sha256 = digest; SignedIndex = index;
    }
    public Version Version { get; private set; }
    public long Bytes { get; private set; }
    internal string Sha256 { get; private set; }
    internal string SignedIndex { get; private set; }
}

internal sealed class PreviewUpdateUnavailableException : Exception
{
    internal PreviewUpdateUnavailableException(string message) : base(message) { }
}
