/*
 * Value type with two PIN flags, both false by default.
 */
namespace Shared.Client.Tokens
{
    public struct SmartCardProperties
    {
        public bool PinRequired;

        public bool HardwarePin;
    }
}
