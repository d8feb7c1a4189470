/*
 * Holds one published update release's metadata fields and the exception signalling that a channel
 * has no published release; neither type fills or checks its own values.
 */
using System;

namespace ArcServer
{
    sealed class UpdateRelease
    {
        internal Version Version;
        internal string Architecture;
        internal string Notes;
        internal string Sha256;
        internal string Channel;
        internal string Urgency;
        internal Uri Artifact;
        internal long Bytes;
        internal DateTime ExpiresUtc;
    }
    sealed class UpdateChannelNotPublishedException : Exception
    {
        internal UpdateChannelNotPublishedException() : base("No release has been published for this channel.") { }
    }
}
