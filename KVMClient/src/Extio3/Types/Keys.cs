using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Extio3.Types
{
	/// <summary>
	/// Keyboard keys by USB HID usage id (keyboard page); 0 to 3 are the reserved codes.
	/// </summary>
	public enum Key
	{
		None = 0,
		ErrorRollOver = 1,
		PostFail = 2,
		ErrorUndefined = 3,
		A = 4, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
		D1 = 30, D2, D3, D4, D5, D6, D7, D8, D9, D0,
		Enter = 40, Escape, Backspace, Tab, Space,
		F1 = 58, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
		PrintScreen = 70, ScrollLock, Pause, Insert, Home, PageUp, Delete, End, PageDown, Right, Left, Down, Up,
		LeftControl = 224, LeftShift, LeftAlt, LeftGui, RightControl, RightShift, RightAlt, RightGui
	}

	/// <summary>
	/// A hotkey: the active key pressed while holding the dead (modifier) keys. Two combinations
	/// are equal when their active key and their set of dead keys are the same.
	/// </summary>
	[DataContract]
	public class KeyCombination
	{
		public static readonly KeyCombination None = new KeyCombination(Key.None);

		public KeyCombination()
		{
			this.DeadKeys = new Key[0];
		}

		public KeyCombination(Key activeKey, params Key[] deadKeys)
		{
			this.ActiveKey = activeKey;
			this.DeadKeys = deadKeys;
		}

		[DataMember]
		public Key ActiveKey { get; set; }

		[DataMember]
		public Key[] DeadKeys { get; set; }

		public static bool operator ==(KeyCombination left, KeyCombination right)
		{
			return ReferenceEquals(left, right) || (!(left is null) && left.Equals(right));
		}

		public static bool operator !=(KeyCombination left, KeyCombination right)
		{
			return !(left == right);
		}

		public override bool Equals(object obj)
		{
			KeyCombination other = obj as KeyCombination;
			return !(other is null) && this.ActiveKey == other.ActiveKey &&
				new HashSet<Key>(this.DeadKeys ?? new Key[0]).SetEquals(other.DeadKeys ?? new Key[0]);
		}

		public override int GetHashCode()
		{
			return (int)this.ActiveKey ^ (this.DeadKeys ?? new Key[0]).Distinct().Aggregate(0, (hash, key) => hash + (int)key * 397);
		}

		public override string ToString()
		{
			return string.Join("+", (this.DeadKeys ?? new Key[0]).Concat(new[] { this.ActiveKey }));
		}
	}

	/// <summary>
	/// The hotkeys of a receiver: one per transmitter it can switch to, and one for its on-screen display.
	/// </summary>
	[DataContract]
	public class HotKeysSettings
	{
		[DataMember]
		public Dictionary<string, KeyCombination> TransmitterInvokesByUuid { get; set; } = new Dictionary<string, KeyCombination>();

		[DataMember]
		public KeyCombination OSDInvoke { get; set; } = KeyCombination.None;
	}
}
