// STAND-IN for the maker's RedisService library: DeviceService is only handed along by part 002.
namespace RedisService.DeviceItem
{
    public class DeviceService
    {
    }
}
