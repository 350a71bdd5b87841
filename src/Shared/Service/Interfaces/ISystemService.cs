/*
 * A disposable service started by StartService, where blocking defaults to false.
 */
using System;

namespace Shared.Service.Interfaces
{
    public interface ISystemService: IDisposable
    {
        void StartService(bool blocking = false);
    }
}
