using System;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.App
{
    public class App : ApplicationContext
    {
        private const bool _isDebug = false;
        public const bool DefaultQuitOnConnectionLost = true;
        private readonly IServiceListenerFactory _serviceListenerFactory;
        private IServiceListener _serviceListener;
        
        public App(LogicFactory logicConfig, IServiceListenerFactory serviceListenerFactory) : base(logicConfig, true)
        {
            _serviceListenerFactory = serviceListenerFactory;
        }

        public static void RegisterAppExceptionHandler()
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.UnhandledException +=
                delegate(object _, UnhandledExceptionEventArgs args)
                {
                    Exception e = (Exception)args.ExceptionObject;
                    Log.Fatal(nameof(App).CreateCallerLog($"Unhandled exception '{e}"));
                };
        }

        public static TReturnType EvaluateIfRelease<TReturnType>(Func<TReturnType> func)
        {
            // so we have less problems with Reflection and Publish build
            bool isRelease = false;
#if !DEBUG
            isRelease = true;
#endif
            if (isRelease)
            {
                return func();
            }

            return default(TReturnType);
        }

        public override void Dispose()
        {
            if (_serviceListener != null)
            {
                _serviceListener.OnShutdown -= ShutdownBusinessLogic;
                _serviceListener.Dispose();
                _serviceListener = null;
            }
            base.Dispose();
        }

        public void RestartServiceListener()
        {
            if (_serviceListener != null)
            {
                _serviceListener.OnShutdown -= ShutdownBusinessLogic;
                _serviceListener.Dispose();
            }
            _serviceListener = _serviceListenerFactory.CreateServiceListener();
            _serviceListener.OnShutdown += ShutdownBusinessLogic;
            _serviceListener.Start();
        }

        public void RunUntilExit()
        {
            StartBusinessLogic();
            RestartServiceListener();
            WaitForBusinessLogicThread();
        }
    }
}
