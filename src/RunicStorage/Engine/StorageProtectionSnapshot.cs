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
    }
}
