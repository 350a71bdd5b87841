/*
 * Display-message payload; it adds no fields to RemedyContract.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class DisplayMessageContract : RemedyContract
{
}
