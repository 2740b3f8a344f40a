/*
 * Published client release, compared by value: version, package address, byte size and SHA-256
 * hash.
 */
using System;

namespace ObleTo;

internal sealed record ClientManifest(string Version, Uri Package, long Size, string Sha256);
