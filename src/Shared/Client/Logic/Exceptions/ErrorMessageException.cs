/*
 * Exception that also wraps its message, and optionally a second message, in ErrorMessage objects;
 * ExtraErrorMessage stays null when the exception is built from only one string.
 */
using System;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Exceptions
{
    public class ErrorMessageException:Exception
    {
        public readonly ErrorMessage ErrorMessage;
        public readonly ErrorMessage ExtraErrorMessage;
        
        public ErrorMessageException(string message):base(message) 
        {
            ErrorMessage = new ErrorMessage(message);
        }
        
        public ErrorMessageException(string message, string extraMessage):this(message)
        {
            ExtraErrorMessage = new ErrorMessage(extraMessage);
        }
    }
}
