/*
 * Looks up channels by string id or by number.
 */
namespace LorbeLix.Measurements.Base;

public interface IChannelList
{
	bool Contains(string id);

	IChannel Get(string id);

	IChannel Get(int number);
}
