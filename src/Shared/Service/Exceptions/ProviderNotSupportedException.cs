/*
 * A message-only exception; ServiceUiHandler catches it to record a login error.
 */
using System;

namespace Shared.Service.Exceptions
{
    public class ProviderNotSupportedException : Exception {
        public ProviderNotSupportedException(string message) : base(message) {
        }
    }
}
