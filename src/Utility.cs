namespace Agilent.Common.MemoryManager
{
    /// <summary>
    /// Performs array operation.
    /// </summary>
    public sealed class Utility
    {
        /// <summary>
        /// Prevents a default instance of the <see cref="Utility"/> class from being created.
        /// </summary>
		private Utility() { }
    }
}
