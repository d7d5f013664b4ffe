/*
 * Holds the latest version passed to its constructor.
 */
using System;

namespace evraDex.Core
{
    public sealed class UpdateFeed
    {
        public UpdateFeed(Version latest) { Latest = latest; }
        public Version Latest { get; }
    }
}
