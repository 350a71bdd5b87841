/*
 * Parameterless exception whose OtpMessage and Username are set by the thrower and stay null
 * otherwise.
 */
using System;

namespace Shared.Client.Logic.Exceptions
{
    public class OnBoardingOtpException : Exception
    {
        public string OtpMessage { get; set; }
        public string Username { get; set; }
        public OnBoardingOtpException() {}
    }
}
