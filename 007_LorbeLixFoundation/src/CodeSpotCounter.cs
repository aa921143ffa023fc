/*
 * Caps how often each spot string may be reported: TryAddSpot returns the allowance remaining
 * before it counts this call, or 0 once exhausted.
 */
namespace LorbeLix.Foundation;

internal class CodeSpotCounter
{
	private readonly int _maxCount;
	private readonly Dictionary<string, int> _counter;

	public CodeSpotCounter(int maxCount)
	{
		_maxCount = maxCount;
		_counter = new Dictionary<string, int>();
	}

	public int TryAddSpot(string spot)
	{
		lock (_counter)
		{
			_counter.TryGetValue(spot, out int currentCount);
			var left = _maxCount - currentCount;
			if (left <= 0)
				return 0;
			_counter[spot] = currentCount + 1;
			return left;
		}
	}
}
