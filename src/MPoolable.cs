namespace Caldavo
{
	/// <summary>
	/// A more specific implementation of ATPIPoolable:
	/// This implementation has a status declaration.
	/// </summary>
	public class MPoolable : IPoolable
	{
		/// <summary>
		/// Pool state of the object, set by the pool manager and by the SetStatus overrides.
		/// </summary>
		public MUtil.PoolState Status;

		public virtual void UnPool() {}
		public virtual void Pool() {}
		public virtual void Reset() {}

		public virtual byte GetPriority()
		{
			return 0;
		}

		public virtual void SetPriority(byte priority) { }

		public virtual void SetStatus(MUtil.PoolState status) { }

		// Not in interface

		public float TimeStamp = -1;
		/// <summary>
		/// Priority 128 is the default that Reset restores on both children and instances.
		/// </summary>
		protected byte _priority = 128;
	}
}
