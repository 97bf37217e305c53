/*
 * A timestamped snapshot of one unit's monitoring state, tagged as a discovery, a removal or an
 * update. Each of the three factory methods fills in a MonitoringProgressInfo for its case and
 * hands it to the private constructor, which copies the fields out of it. The implicit conversion
 * turns a recording back into a MonitoringProgressInfo, dropping the time, the record type and the
 * URN.
 */
using System;
using Extio3.Types;

namespace KVMClient.Internal
{
    internal class MonitoringProgressRecording
    {
        public enum RecordType
        {
            Discovery,
            Removal,
            Update
        }

        /// <summary>
        /// Defaults for an empty record: the time is MinValue, the UUID is "Unknown" and the rest
        /// are null. RecordingType is not set, so it stays at its default value, which is
        /// Discovery.
        /// </summary>
        public MonitoringProgressRecording()
        {
            RecordingTime = DateTime.MinValue;
            Urn = null;
            Uuid = "Unknown";
            IsPresentOnNetwork = null;
            Uri = null;
            Responsiveness = null;
            Context = null;
        }

        /// <summary>
        /// The info argument must be non-null, since its fields are read directly.
        /// </summary>
        private MonitoringProgressRecording(DateTime recordingTime, RecordType recordingType, string urn, MonitoringProgressInfo info)
        {
            RecordingTime = recordingTime;
            RecordingType = recordingType;

            Urn = urn;
            Uuid = info.Uuid;
            IsPresentOnNetwork = info.IsPresentOnNetwork;
            Uri = info.Uri;
            Responsiveness = info.Responsiveness;
            Context = info.Context;
        }

        public DateTime RecordingTime { get; set; }
        public RecordType RecordingType { get; set; }

        public string Urn { get; set; }

        public string Uuid { get; set; }

        public bool? IsPresentOnNetwork { get; set; }

        public Uri Uri { get; set; }

        public UnitResponsiveness? Responsiveness { get; set; }

        public Object Context { get; set; }

        public static MonitoringProgressRecording CreateDiscoveryRecord(DateTime recordingTime, string urn, string uuid, bool isPresent, Uri uri)
        {
            // A discovery record is the only kind that stores a URN; responsiveness starts at
            // Unknown and there is no context yet.
            return new MonitoringProgressRecording(recordingTime, RecordType.Discovery, urn, new MonitoringProgressInfo(uuid, isPresent, uri, UnitResponsiveness.Unknown, null));
        }

        public static MonitoringProgressRecording CreateRemovalRecord(DateTime recordingTime, string uuid)
        {
            // A removal marks the unit as not present, with no URI and with null responsiveness
            // and context.
            return new MonitoringProgressRecording(recordingTime, RecordType.Removal, null, new MonitoringProgressInfo(uuid, false, null, null, null));
        }

        public static MonitoringProgressRecording CreateRecordFromProgress(DateTime recordingTime, MonitoringProgressInfo info)
        {
            // An update takes every field from the given progress info and stores no URN.
            return new MonitoringProgressRecording(recordingTime, RecordType.Update, null, info);
        }

        /// <summary>
        /// The conversion builds a new info object from the current property values, so a later
        /// change to the recording does not change an info object created earlier.
        /// </summary>
        public static implicit operator MonitoringProgressInfo(MonitoringProgressRecording recording) { return new MonitoringProgressInfo(recording.Uuid, recording.IsPresentOnNetwork, recording.Uri, recording.Responsiveness, recording.Context); }
    }
}
