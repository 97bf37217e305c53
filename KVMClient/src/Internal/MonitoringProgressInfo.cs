/*
 * Immutable report placed on the caller's queue. The presence handler fills in uuid, presence and
 * URI and leaves responsiveness and context null, which the nullable field types allow.
 */
using System;
using Extio3.Types;

namespace KVMClient.Internal
{
    internal class MonitoringProgressInfo
    {
        public readonly string Uuid;
        public readonly bool? IsPresentOnNetwork;
        public readonly Uri Uri;
        public readonly UnitResponsiveness? Responsiveness;
        public readonly object Context;

        public MonitoringProgressInfo(string uuid, bool? isPresent, Uri uri, UnitResponsiveness? responsiveness, object context)
        {
            Uuid = uuid;
            IsPresentOnNetwork = isPresent;
            Uri = uri;
            Responsiveness = responsiveness;
            Context = context;
        }
    }
}
