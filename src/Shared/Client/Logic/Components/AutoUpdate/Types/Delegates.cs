/*
 * Delegate with the same shape as StartUpdating, returning success and an error message.
 */
using System;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate.Types;

public delegate Boolean StartUpdatingDelegate(out ErrorMessage errorMessage);
