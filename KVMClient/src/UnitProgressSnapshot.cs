/*
 * Pairs a UnitSnapshot with the kind of progress it reports; only code in this assembly can create
 * one.
 */
using System.Collections.Concurrent;

namespace KVMClient
{
	public class UnitProgressSnapshot
	{
		internal UnitProgressSnapshot(UnitSnapshot snapshot, UnitSnapshotProgressType progressType)
		{
			Snapshot = snapshot;
			ProgressType = progressType;
		}

		public readonly UnitSnapshot		Snapshot;
		public readonly UnitSnapshotProgressType	ProgressType;
	}
}
