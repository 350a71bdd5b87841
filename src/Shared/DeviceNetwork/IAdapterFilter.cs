/*
 * Decides, per adapter name, whether to exclude it and whether it is own.
 */
namespace Shared.DeviceNetwork
{
    public interface IAdapterFilter
    {
        bool Exclude(string adapterName);

        bool IsOwnAdapter(string adapterName);
    }
}
