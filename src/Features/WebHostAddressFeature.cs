/*
 * Feature handler that reports the addresses a web host listens on as one comma-separated string.
 * It reads them fresh from the supplied delegate on each call and rewrites them so that remote
 * callers can use them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using eController.Util;

namespace CynoDex.Configuration.Features;

public class WebHostAddressFeature : IEffortlessFeatureHandler
{
    private readonly Func<ICollection<string>> _getAddresesMethod;

    public WebHostAddressFeature(Func<ICollection<string>> getAddresesMethod)
    {
        _getAddresesMethod = getAddresesMethod;
    }

    public static string Name => "WebHostAddress";
    string IEffortlessFeatureHandler.Name => Name;

    public Task<string> Execute(string input)
    {
        var addresses = _getAddresesMethod();
        string joinedAddr = addresses.Select(addr =>
        {
            //Verify it is a full uri
            if (Uri.TryCreate(addr, UriKind.Absolute, out var uri))
            {
                //Overwrite host from localhost to machinename if host is localhost
                var newHost = uri.Host switch
                {
                    "[::]" or "0.0.0.0" or "localhost" => Environment.MachineName,
                    _ => uri.Host
                };
                // Schemes other than http and https are replaced with http.
                var newScheme = uri.Scheme switch
                {
                    "http" or "https" => uri.Scheme,
                    _ => "http"
                };
                var newUri = new UriBuilder(uri)
                {
                    Host = newHost,
                    Scheme = newScheme,
                };
                return newUri.ToString();
            }

            // Strings that are not absolute URIs are passed through unchanged.
            return addr;
        }).Join(",");

        return Task.FromResult(joinedAddr);
    }
}
