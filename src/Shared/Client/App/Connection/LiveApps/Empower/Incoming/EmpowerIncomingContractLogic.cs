/*
 * Runs the contract logic of incoming requests against one shared StatusProvider and forwards
 * logout, suspend, resume and portal-introduction commands to it. ContractResponse hands the logic
 * the currently pending login action and the provider, logs and converts any thrown exception into
 * an InternalError result, and returns the result as a plain object.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

public class EmpowerIncomingContractLogic : IDisposable
{        
    private readonly StatusProvider _statusProvider;
    
    /// <summary>
    /// Looked up again on every access, so each request sees the login action pending right then,
    /// or null when there is none.
    /// </summary>
    private ILoginAction? LoginAction => _statusProvider.GetPendingConsumerActions().FindFirstLoginAction();
    private AppSettings AppSettings => _statusProvider.AppSettings;

    public EmpowerIncomingContractLogic(StatusProvider statusProvider)
    {
        _statusProvider = statusProvider;
    }

    public void Dispose()
    {
    }

    public void Logout(bool shutdown = false)
    {
        if (shutdown)
        {
            _statusProvider.Shutdown();
        }
        else
        {
            // Logout receives the inverse of the KeepCredentials setting, true when it is off; a
            // shutdown bypasses this and calls Shutdown instead.
            _statusProvider.Logout(!AppSettings.KeepCredentials);
        }
    }

    public void Suspend() => _statusProvider.Suspend();
        
    public void Resume() => _statusProvider.Resume();
        
    public void PortalIntroductionShown() => _statusProvider.PortalIntroductionShown();

    public object ContractResponse<TContract>(EmpowerContractLogic<TContract> contractLogic) 
        => RunContractResponse(contractLogic).GetResultObject();

    private EmpowerJsonRpcResult RunContractResponse<TContract>(EmpowerContractLogic<TContract> contractLogic)
    {
        try
        {
            return contractLogic.Process(LoginAction, _statusProvider);
        }
        catch (Exception exception)
        {
            // Catching every exception keeps a failing request from escaping; the caller always
            // gets a result object.
            Debug.Log.Error($"Error while handling empower requests. $'{exception}'");
            return EmpowerJsonRpcReturnCodes.InternalError;
        }
    }
}
