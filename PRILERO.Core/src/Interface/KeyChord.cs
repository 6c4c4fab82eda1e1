/*
 * Holds a main key plus distinct modifiers, dropping empty and "None" modifiers. An empty or
 * "None" main key counts as unbound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Messages;

namespace PRILERO.Core.Interface {
	public sealed class KeyChord {
		public KeyChord(string mainKey, IEnumerable<string> modifiers = null) {
			MainKey = mainKey ?? "";
			Modifiers = (modifiers ?? Enumerable.Empty<string>()).Where((x) => !String.IsNullOrEmpty(x) && x != "None").Distinct().ToArray();
		}

		public string MainKey { get; }
		public IReadOnlyList<string> Modifiers { get; }
		public bool IsNone {
			get { return MainKey.Length == 0 || MainKey == "None"; }
		}

		public MessageList Name() {
			return KeyNames.Format(MainKey, Modifiers);
		}

		public override string ToString() {
			// Modifiers come first and the main key last, joined by " + ".
			return String.Join(" + ", Modifiers.Append(MainKey));
		}
	}
}
