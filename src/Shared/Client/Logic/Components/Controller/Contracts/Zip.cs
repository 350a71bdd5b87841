/*
 * Two-value enum with explicit numbers; an unset field reads as None.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public enum Zip
    {
        None = 0,
        DEF  = 1
    }
}
