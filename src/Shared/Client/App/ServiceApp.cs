/*
 * Runs the client as a system service. Besides the business logic, it owns a listener that accepts
 * headless connections, which are parsed through the configuration manager and handled by the UI
 * handler. StartService starts the listener before the logic thread and can block until that
 * thread ends. Dispose reverses this: UI handler, logic shutdown and join, listener, then the base
 * disposal.
 */
using Shared.Base.Stream;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;
using Shared.Service;
using Shared.Service.Configurator;
using Shared.Service.Headless;
using Shared.Service.Interfaces;

namespace Shared.Client.App;

public class ServiceApp : ApplicationContext, ISystemService {
    private readonly ServiceListener _serviceListener;
    private readonly ServiceUiHandler _serviceUiHandler;

    public ServiceApp(StatusProvider statusProvider, IServiceServerCommunicationFactory communicationServerFactory,
        IConfiguratorManager configurationManager, IPlatformTools platformTools, LogicFactory logicFactory,
        string? workingDirectory = null) : base(logicFactory, false) {
        _serviceUiHandler = new ServiceUiHandler(statusProvider, configurationManager, platformTools);
        var configureParser = new ConfigureParser(configurationManager, statusProvider.AppSettings.Setup);
        var headlessConnectionFactory = new HeadlessConnectionFactory(configureParser, _serviceUiHandler);
        _serviceListener = new ServiceListener(communicationServerFactory, headlessConnectionFactory, workingDirectory);
    }

    /// <summary>
    /// The logic thread is joined before the listener is disposed, and base.Dispose calls Shutdown
    /// again before disposing the logic.
    /// </summary>
    public override void Dispose() {
        _serviceUiHandler.Dispose();
        ShutdownBusinessLogic();
        WaitForBusinessLogicThread();
        _serviceListener.Dispose();
        base.Dispose();
    }

    public void StartService(bool blocking = false) {
        _serviceListener.Start();
        StartBusinessLogic();
        // When blocking, the caller waits until the business logic thread finishes; otherwise it
        // returns at once.
        if (blocking) WaitForBusinessLogicThread();
    }
}
