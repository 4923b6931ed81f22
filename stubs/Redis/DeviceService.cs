// STAND-IN for the maker's RedisService library: DeviceService is only handed along by the business layer.
namespace RedisService.DeviceItem
{
    public class DeviceService
    {
    }
}
