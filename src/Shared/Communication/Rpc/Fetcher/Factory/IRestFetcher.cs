/*
 * Declares a disposable REST client that can connect, fetch a typed result for a location and
 * payload, upload a file, and reset its connection.
 */
using Shared.Client.Logic.Components.Controller;
using System;

namespace Shared.Communication.Rpc.Fetcher.Factory
{
    public interface IRestFetcher : IDisposable
    {
        void Connect();

        /// <summary>
        /// TReturnType must have a parameterless constructor; extraTimeout defaults to 0.
        /// </summary>
        TReturnType Fetch<TReturnType, TParameterType>(string location,
                                                       TParameterType inData,
                                                       AuthorizationHeader header,
                                                       int extraTimeout = 0)
            where TReturnType : new();

        void Upload(string uri,
                    string filePath,
                    AuthorizationHeader header);

        void ResetConnection();
    }
}
