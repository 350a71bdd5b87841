/*
 * Exception for a failed operation, carrying a message and, optionally, the exception that caused
 * it.
 */
using System;

namespace Shared.Base.Exceptions;

public class OperationFailedException : Exception {
  public OperationFailedException(string message) : base(message) {
  }

  public OperationFailedException(string message, Exception innerException) : base(message, innerException) {
  }
}
