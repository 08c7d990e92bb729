/*
 * Starts an OWIN-hosted Web API from the given start options and keeps retrying on a periodic
 * worker until it opens. A failed first attempt in Start hands retries to a worker from the
 * supplied factory, and that worker stops itself once a host handle is held. Connected only checks
 * whether that handle exists. Dispose closes the host and stops the worker.
 */
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Microsoft.Owin.Hosting;
using System;

namespace Com.JalreNix.OData.WebApiHost
{
  internal class STSWorkerTask : IDisposable
  {
    private STSOptions _options;
    private StartOptions _webapi;
    private string _url;
    private ServiceEventLogger _logger;
    private IDisposable _STSHost;
    private readonly object _mylock = new object();
    private WorkerTask<object> _Me;
    private int _Retries;

    public STSWorkerTask(STSOptions options, StartOptions webapi, string url, ServiceEventLogger logger = null)
    {
      _options = options;
      _webapi = webapi;
      _url = url;
      _STSHost = null;
      _logger = logger;
    }

    public void Start(WorkerFactory workerFactory, int msInterval)
    {
      // One synchronous attempt; a retry worker is created only if it fails.
      _STSHost = TryOpenHost();
      if (!Connected)
      {
        _Me = workerFactory.StartNewPeriodic(RetryCallback, "STSWorkerTask", msInterval); 
      }
    }

    public bool Connected => _STSHost != null;

    /// <summary>
    /// Stops retrying but leaves an already opened host running; only Dispose closes it.
    /// </summary>
    public void Close()
    {
      Log.DALVIREN.Info("Exiting STSWorkerTask...");
      _Me?.Stop();
      _Me = null;
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        _STSHost?.Dispose();
        _STSHost = null;
      }
      _Me?.Stop();
      _Me = null;
    }

    private void RetryCallback(WorkerTaskBase task, object obj)
    {
      if (!Connected)
      {
        Log.OData.InfoFormat("Retry {0} opening STS port on {1}...", _Retries +1, _url);

        // The check is repeated under the lock so overlapping callbacks neither open a second host
        // nor count an extra retry.
        lock (_mylock)
        {
          if (!Connected)
          {
            _Retries++;
            _STSHost = TryOpenHost();
          }
        }
      }

      if (Connected)
      {
        Log.DALVIREN.InfoFormat("STS URL '{0}' operational (after {1} retries).", _url, _Retries);
        // Also runs when an earlier callback already connected, so the worker always ends once a
        // host exists.
        task.Stop();
      }
    }

    private IDisposable TryOpenHost()
    {
      try
      {
        var host = WebApp.Start<Startup>(_webapi);
        _logger?.ISTSOpenSuccessful(_url);
        return host;
      }
      catch (Exception ex)
      {
        Log.OData.ErrorFormat(ex, "Failed to start STS WebAPI on URL '{0}'", _url);
        _logger?.ESTSOpenFailed(ex, _url, _options.LocalPort);
        // Failure yields null instead of throwing, which callers read as not Connected.
        return null;
      }
    }
  }
}
