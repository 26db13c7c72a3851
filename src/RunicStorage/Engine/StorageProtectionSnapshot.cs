namespace RunicStorage.Engine
{
    internal readonly struct StorageProtectionSnapshot
    {
        private readonly StorageProtectionState[] _states;
        /// <summary>
        /// The array is kept by reference, and a null array counts as empty.
        /// </summary>
        internal StorageProtectionSnapshot(StorageProtectionState[] states) { _states = states; }
        internal int Count { get { return _states == null ? 0 : _states.Length; } }
        /// <summary>
        /// Out-of-range indexes return NotApplicable rather than throwing.
        /// </summary>
        internal StorageProtectionState StateAt(int index) { return _states != null && index >= 0 && index < _states.Length ? _states[index] : StorageProtectionState.NotApplicable; }
        /// <summary>
        /// Column protection: the chest's durable state, decoded by codec into one state per
        /// column. An absent state means the chest has none, which answers false with a default
        /// snapshot (NotApplicable everywhere).
        /// </summary>
        internal static bool ParseVisibleIndices(System.Func<string, StorageProtectionState[]> codec, int width, string state, out StorageProtectionSnapshot snapshot)
        {
            StorageProtectionState[] columns = string.IsNullOrEmpty(state) ? null : codec(state);
            if (columns != null && columns.Length != width) throw new System.FormatException("Column protection does not match the chest width.");
            snapshot = new StorageProtectionSnapshot(columns);
            return columns != null;
        }
        /// <summary>
        /// Indexes below this are modeled by the snapshot.
        /// </summary>
        internal int ModeledPrefix { get { return Count; } }
    }
}
