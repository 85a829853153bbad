namespace Caldavo
{
	/// <summary>
	/// What the pools ask of an object: moving in and out of them, and its rank and state.
	/// </summary>
	public interface IPoolable
	{
		void UnPool();
		void Pool();
		void Reset();
		byte GetPriority();
		void SetPriority(byte priority);
		void SetStatus(MUtil.PoolState status);
	}
}
